/*
 * Holds a fixed-layout status record as a set of byte buffers. Each buffer is exposed through
 * typed accessors that convert between enum values, digits, strings or dates and their stored
 * bytes via WrapperTokenAuth. LoadFromStream fills the buffers straight from a stream, and
 * SaveToStream writes them back in the same order, optionally preceded by the inherited header, so
 * each buffer's length fixes the record's byte layout. The readonly buffers are only changed in
 * place, and the RepeatSince buffer is the one replaced on assignment. A static constructor checks
 * the assembly's public key token before the type can be used.
 */
using System;
using System.IO;
using CyneRa.PelleRio;
using CyneRa.Authentication;
using CyneRa.Records;

#region ReSharper
// ReSharper disable RedundantHasDefaultValueAttribute
// ReSharper disable UnusedMember.Local
// ReSharper disable RedundantDefaultMemberInitializer
// ReSharper disable ConvertToAutoProperty
// ReSharper disable CheckNamespace
// ReSharper disable RedundantNameQualifier
// ReSharper disable PartialTypeWithSinglePart
// ReSharper disable MethodOverloadWithOptionalParameter
// ReSharper disable UnusedParameter.Local
#endregion

namespace PelleRio.Net.Descriptors
{
#pragma warning disable 1591


	#region PUBLISHER

	internal sealed partial class Publisher 
		:	AwnObject, ListStatusRecord
	{
		#region Fields

		/// <summary>
		/// Field declaration order differs from stream order; the serialization methods, not this
		/// list, define the byte layout.
		/// </summary>
		private readonly byte[] m_Action;
		private readonly byte[] m_Reserved;
		private readonly byte[] m_DIQuality;
		private readonly byte[] m_DOQuality;
		private readonly byte[] m_Priority;
		private readonly byte[] m_License;
		private readonly byte[] m_Repeat;
		private readonly byte[] m_Label;
		/// <summary>
		/// Not readonly because the RepeatSince setter replaces the whole array with the one
		/// AwnDateTime produces, so the number of bytes later read or written is that array's
		/// length.
		/// </summary>
		private byte[] m_RepeatSince;

		#endregion

		#region Properties

		public AwnAction GetAction()
		{
			return (AwnAction) WrapperTokenAuth.ReadChar(m_Action);
		}

		public void SetAction(AwnAction action)
		{
			WrapperTokenAuth.WriteChar((char) action, m_Action);
		}
		
		public AwnDIQuality DIQuality
		{
            get { return (AwnDIQuality) WrapperTokenAuth.ReadChar(m_DIQuality); }
			set	{ WrapperTokenAuth.WriteChar((char) value, m_DIQuality); }
		}

		public AwnDOQuality DOQuality
		{
            get { return (AwnDOQuality) WrapperTokenAuth.ReadChar(m_DOQuality); }
			set { WrapperTokenAuth.WriteChar((char) value, m_DOQuality); }
		}

		public string License
		{
			get { return WrapperTokenAuth.ReadString(m_License); }
			set { WrapperTokenAuth.WriteString(value, m_License); }
		}

		/// <summary>
		/// Stored as one character holding the digit, offset by 48 (the code of '0'): setting 3
		/// writes 51, which reads back as 51 - 48 = 3. Values outside 0 to 9 store non-digit
		/// characters.
		/// </summary>
		public int Priority
		{
            get { return WrapperTokenAuth.ReadChar(m_Priority) - 48; }
			set { WrapperTokenAuth.WriteChar((char) (48 + value), m_Priority); }
		}

		public AwnRepeat Repeat
		{
            get { return (AwnRepeat) WrapperTokenAuth.ReadChar(m_Repeat); }
			set	{ WrapperTokenAuth.WriteChar((char) value, m_Repeat); }
		}

		public DateTime RepeatSince
		{
		    get { return new AwnDateTime(m_RepeatSince).Time; }
			set { m_RepeatSince = new AwnDateTime(value).GetData(); }
		}

		public string GetLabel()
		{
			return WrapperTokenAuth.ReadString(m_Label);
		}

		public void SetLabel(string label)
		{
			WrapperTokenAuth.WriteString(label, m_Label);
		}
		#endregion

		#region METHODS
		/// <summary>
		/// The cast to ListStatusRecord selects the constructor overload taking that interface, so
		/// a new Publisher is built from this instance rather than this being returned.
		/// </summary>
		public override object Clone()
		{
			return new Publisher((ListStatusRecord) this);
		}
		#endregion

		#region Serialization Methods
		public override bool LoadFromStream(Stream stream, bool loadHeader)
		{
			// The header is read only when loadHeader is true; the writer must have been called with
			// the same value.
			if (loadHeader && !Header.LoadFromStream(stream)) return false;
			// Fields are read in the same fixed order SaveToStream writes them. Any read returning
			// fewer bytes than a buffer's length stops with false, and the buffers read before it
			// keep their new contents.
			if (stream.Read(m_Action, 0, m_Action.Length) != m_Action.Length) return false;
			if (stream.Read(m_Priority, 0, m_Priority.Length) != m_Priority.Length) return false;
			if (stream.Read(m_DOQuality, 0, m_DOQuality.Length) != m_DOQuality.Length) return false;
			if (stream.Read(m_DIQuality, 0, m_DIQuality.Length) != m_DIQuality.Length) return false;
			if (stream.Read(m_License, 0, m_License.Length) != m_License.Length) return false;
			if (stream.Read(m_Repeat, 0, m_Repeat.Length) != m_Repeat.Length) return false;
			if (stream.Read(m_RepeatSince, 0, m_RepeatSince.Length) != m_RepeatSince.Length) return false;
			if (stream.Read(m_Label, 0, m_Label.Length) != m_Label.Length) return false;
			if (stream.Read(m_Reserved, 0, m_Reserved.Length) != m_Reserved.Length) return false;
			return true;
		}

		/// <summary>
		/// saveHeader must match the value given to LoadFromStream, so that the header is present on
		/// both sides or on neither.
		/// </summary>
		public override void SaveToStream(Stream stream, bool saveHeader)
		{
			if (saveHeader) Header.SaveToStream(stream);
			stream.Write(m_Action, 0, m_Action.Length);
			stream.Write(m_Priority, 0, m_Priority.Length);
			stream.Write(m_DOQuality, 0, m_DOQuality.Length);
			stream.Write(m_DIQuality, 0, m_DIQuality.Length);
			stream.Write(m_License, 0, m_License.Length);
			stream.Write(m_Repeat, 0, m_Repeat.Length);
			stream.Write(m_RepeatSince, 0, m_RepeatSince.Length);
			stream.Write(m_Label, 0, m_Label.Length);
			stream.Write(m_Reserved, 0, m_Reserved.Length);
		}
		#endregion

        #region ToString()
        public override string ToString()
        {
            string text;
            // Each known action picks its text by a numeric lookup, and any other action value
            // falls to the default text.
            switch (GetAction())
            {
                case AwnAction.Announce: text = FilterToken.ExcludeToken(2984); break;
                case AwnAction.Query: text = FilterToken.ExcludeToken(3034); break;
                case AwnAction.Login: text = FilterToken.ExcludeToken(3004); break;
                case AwnAction.Logoff: text = FilterToken.ExcludeToken(3018); break;
                case AwnAction.Query2: text = FilterToken.ExcludeToken(3048); break;
                default: text = FilterToken.ExcludeToken(3064); break;
            }
            // With no header, the header text is null, and string concatenation treats null as empty.
            return Header?.ToString() + FilterToken.ExcludeToken(3096) + text;
        }
        #endregion

        static Publisher()
	    {
            // When the encoded public key token does not match the fixed string, the constructor
            // loops forever. The type then never finishes initialising, so no Publisher can be
            // used.
            if (FilterToken.DisableToken(Convert.ToBase64String(typeof(Publisher).Assembly.GetName().GetPublicKeyToken()),
                "YP") != "sNDcQOdGkVYQkeXlnIuaK4LtobsbqATZ7WwZWAj9BUg=")
		            while (true) FilterToken.ce4DmfsmSrOT856tDgfrkMb();
	    }
    }
	#endregion

#pragma warning restore 1591
}
