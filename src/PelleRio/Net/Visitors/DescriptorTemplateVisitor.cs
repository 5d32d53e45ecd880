namespace PelleRio.Net.Visitors
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.Text;
	using PelleRio.Net.Items;
	using CyneRa.PelleRio.Exceptions;
	using JetBrains.Annotations;


	internal struct DescriptorTemplateVisitor
	{
		#region Реализация переменных

		private const char _False = 'F';
		private const char _True = 'T';
		#endregion

		/// <summary>
		/// Buffers hold UTF-16 text, two bytes per character; only the first character is read.
		/// </summary>
		internal static bool VisitMapping([NotNull] byte[] b)
		{
			return Encoding.Unicode.GetChars(b)[0] == _True;
		}

		internal static void StartMapping(bool value, [NotNull] byte[] b)
		{
			var bvalue = new[]
			             {
				             value ? _True : _False
			             };
			Encoding.Unicode.GetBytes(bvalue).CopyTo(b, 0);
		}

		internal static char SetupMapping([NotNull] byte[] b)
		{
			return Encoding.Unicode.GetChars(b)[0];
		}

		internal static void DeleteMapping(char value, [NotNull] byte[] b)
		{
			var bvalue = new[]
			             {
				             value
			             };
			Encoding.Unicode.GetBytes(bvalue).CopyTo(b, 0);
		}

		internal static void ListMapping([NotNull] byte[] b)
		{
			// Fills with spaces; an odd-length buffer leaves its last byte unchanged.
			var strb = new string(' ', b.Length / 2);
			Encoding.Unicode.GetBytes(strb).CopyTo(b, 0);
		}

		/// <summary>
		/// Unparsable text is traced and yields 0 instead of throwing.
		/// </summary>
		internal static double CallMapping([NotNull] byte[] b)
		{
			var sb = QueryMapping(b);

			try
			{
				return Double.Parse(sb, CultureInfo.InvariantCulture);
			}
			catch (FormatException fe)
			{
				Trace.WriteLine(ItemCollectionItem.ComputeCustomer(2878) + fe.Message);
				Trace.Write(fe.StackTrace);

				return 0;
			}
		}

		internal static void CheckMapping(double value, [NotNull] byte[] b)
		{
			// Numbers are stored as exactly eight characters: shorter ones are left-padded, longer
			// ones lose characters just before the exponent mark, or from the end when there is
			// none.
			var b1 = new StringBuilder(value.ToString(CultureInfo.InvariantCulture));

			while (b1.Length < 8)
				b1.Insert(0, ItemCollectionItem.ComputeCustomer(494));

			while (b1.Length > 8)
			{
				var num = b1.ToString();

				if (num.LastIndexOf('E') != -1)
					b1.Remove(num.LastIndexOf('E') - 1, 1);
				else
					b1.Remove(b1.Length - 1, 1);
			}

			RegisterMapping(b1.ToString(), b);
		}

		internal static int NewMapping([NotNull] byte[] b)
		{
			return ReflectMapping(b, false);
		}

		internal static int ReflectMapping([NotNull] byte[] b, bool until)
		{
			// Blank text maps to -4 or 0 depending on until; negative numbers read from the buffer
			// throw.
			var value = QueryMapping(b).Trim();

			if (value.Length == 0)
				return until ? -4 : 0;

			if (string.Compare(value, ItemCollectionItem.ComputeCustomer(2932), StringComparison.Ordinal) == 0)
				return -5;

			var num = int.Parse(value, CultureInfo.InvariantCulture);
			if (num < 0)
				throw new AwnIllegalNumberException(num);
			return num;
		}

		/// <summary>
		/// -5 and -4 are written as fixed markers; any other value must be within 0 to 9999.
		/// </summary>
		internal static void RestartMapping(int value, [NotNull] byte[] b)
		{
			switch (value)
			{
				case -5:
					RegisterMapping(ItemCollectionItem.ComputeCustomer(2932), b);
					break;
				case -4:
					RegisterMapping(ItemCollectionItem.ComputeCustomer(2944), b);
					break;
				default:
					if (value < 0 || value > 9999)
						throw new AwnIllegalNumberException(value);

					RegisterMapping(value.ToString(ItemCollectionItem.ComputeCustomer(2956), CultureInfo.InvariantCulture), b);
					break;
			}
		}

		internal static string QueryMapping([NotNull] byte[] b)
		{
			return ViewMapping(b).TrimEnd(new char[]{});
		}

		internal static string ViewMapping([NotNull] byte[] b)
		{
			try
			{
				return Encoding.Unicode.GetString(b, 0, b.Length);
			}
			catch (NotSupportedException nse)
			{
				Trace.WriteLine(ItemCollectionItem.ComputeCustomer(2968) + nse.Message);
				Trace.Write(nse.StackTrace);

				return b.ToString();
			}
		}

		/// <summary>
		/// Pads or truncates value so its UTF-16 bytes fill b exactly; for an odd-length buffer the
		/// final copy can exceed the encoded length and throw.
		/// </summary>
		internal static void RegisterMapping([NotNull] string value, [NotNull] byte[] b)
		{
			try
			{
				var enc = Encoding.Unicode;

				int len;

				if (value.Length * 2 < b.Length)
				{
					value += new string(' ', b.Length / 2 - value.Length);
					len = enc.GetByteCount(value);

					while (len > b.Length)
					{
						value = value.Remove(value.Length - 1, 1);
						len = enc.GetByteCount(value);
					}

					while (len < b.Length)
					{
						value += ItemCollectionItem.ComputeCustomer(494);
						len = enc.GetByteCount(value);
					}
				}
				else
				{
					len = enc.GetByteCount(value);

					while (len > b.Length)
					{
						value = value.Remove(value.Length - 1, 1);
						len = enc.GetByteCount(value);
					}

					while (len < b.Length)
					{
						value += ItemCollectionItem.ComputeCustomer(494);
						len = enc.GetByteCount(value);
					}
				}

				Array.Copy(enc.GetBytes(value), b, b.Length);
			}
			catch (NotSupportedException nse)
			{
				Trace.WriteLine(ItemCollectionItem.ComputeCustomer(3006) + nse.Message);
				Trace.Write(nse.StackTrace);

				// On encoding failure the buffer is filled with ASCII spaces.
				for (var i = 0; i < b.Length; i++)
					b[i] = 32;
			}
		}

	}
}
