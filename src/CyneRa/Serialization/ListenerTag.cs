/*
 * Defines an attribute that can be placed several times on most targets and carries three flags
 * and one string. Each value is read and written through its own pair of methods rather than a
 * property. Its static constructor runs once, before the type is first used, and checks a value
 * derived from the assembly's public key token.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyneRa.Serialization
{
	/// <summary>
	/// AllowMultiple lets one target carry several instances, and Inherited false keeps the
	/// attribute from applying to classes derived from a marked class.
	/// </summary>
	[AttributeUsage
    (AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method |
		AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate,
	AllowMultiple = true, 
	Inherited = false)]
	[ComVisible(true)]
	internal sealed class ListenerTag : Attribute 
	{
		private bool m_ListTag;
		private bool candidateTag;
		private bool _WriterTag;
		private string watcherTag;

		#region Property
		/// <summary>
		/// The pairs are QueryTag/PostTag for m_ListTag, CalculateTag/CreateTag for candidateTag,
		/// PrepareTag/SelectTag for watcherTag and SearchTag/InterruptTag for _WriterTag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool QueryTag() { return m_ListTag; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void PostTag(bool e)  { m_ListTag = e; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool CalculateTag() { return candidateTag; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void CreateTag(bool e)  { candidateTag = e; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string PrepareTag() { return watcherTag; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void SelectTag(string e)  { watcherTag = e; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool SearchTag() { return _WriterTag; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void InterruptTag(bool e)  { _WriterTag = e; }
		#endregion

		#region Constructor
		[MethodImpl(MethodImplOptions.NoInlining)]
		static ListenerTag()  
		{
			// The token bytes are Base64-encoded and passed with a second argument to ManageTag,
			// and the result must match the fixed string exactly.
			if (CyneRa.Definitions.ExceptionPoolDef.ManageTag(Convert.ToBase64String(typeof(ListenerTag).Assembly.GetName().GetPublicKeyToken()), "QC7") != @"YB/gsch+5Td3pWjDKSfjEST5Pfbi4FDW6Hxfn9lVPS8=")
			{
				// The loop has no exit, so on a mismatch type initialization never completes and
				// the thread that first touched ListenerTag stays here.
				while (true)
				{ CyneRa.Definitions.ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb(); }
			}
		}

		#endregion

		/// <summary>
		/// Returns a constant regardless of any instance state, as does SortAdvisor below.
		/// </summary>
		static internal bool InterruptAdvisor() { return true; }  

		static internal bool SortAdvisor() { return false; }
	}
}
