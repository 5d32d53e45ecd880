/*
 * Converts values to and from fixed-size byte buffers holding UTF-16 little-endian text, two bytes
 * per character. A bool is stored as one 'T' or 'F' char. Doubles and ints are formatted as text
 * and written through WriteString, which pads or cuts the text until its encoded bytes fill the
 * buffer exactly. Readers decode the whole buffer and parse it. ReadInt maps blank text and one
 * special text to the sentinels -4 and -5, and WriteInt accepts both sentinels.
 */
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

		private const char FalseChar = 'F';
		private const char TrueChar = 'T';
		#endregion

		internal static bool ReadBool([NotNull] byte[] b)
		{
			// Only the first character counts, so anything other than 'T', including 'F' or a
			// space, reads as false.
			return Encoding.Unicode.GetChars(b)[0] == TrueChar;
		}

		internal static void WriteBool(bool value, [NotNull] byte[] b)
		{
			var bvalue = new[]
			             {
				             value ? TrueChar : FalseChar
			             };
			// Only the first two bytes of b are overwritten and the rest stay unchanged, so b must
			// hold at least two bytes.
			Encoding.Unicode.GetBytes(bvalue).CopyTo(b, 0);
		}

		internal static char ReadChar([NotNull] byte[] b)
		{
			return Encoding.Unicode.GetChars(b)[0];
		}

		internal static void WriteChar(char value, [NotNull] byte[] b)
		{
			var bvalue = new[]
			             {
				             value
			             };
			Encoding.Unicode.GetBytes(bvalue).CopyTo(b, 0);
		}

		internal static void WriteBlank([NotNull] byte[] b)
		{
			// An odd length leaves the last byte untouched; for example, 7 bytes get 3 spaces in
			// the first 6.
			var blank = new string(' ', b.Length / 2);
			Encoding.Unicode.GetBytes(blank).CopyTo(b, 0);
		}

		internal static double ReadDouble([NotNull] byte[] b)
		{
			var text = ReadString(b);

			try
			{
				// The invariant culture keeps '.' as the decimal separator on any machine locale.
				// Unparsable text is traced and read as 0.
				return Double.Parse(text, CultureInfo.InvariantCulture);
			}
			catch (FormatException fe)
			{
				Trace.WriteLine(ItemCollectionItem.ComputeCustomer(2878) + fe.Message);
				Trace.Write(fe.StackTrace);

				return 0;
			}
		}

		internal static void WriteDouble(double value, [NotNull] byte[] b)
		{
			var text = new StringBuilder(value.ToString(CultureInfo.InvariantCulture));

			// The text is padded on the left or shortened to exactly 8 characters before it is
			// written.
			while (text.Length < 8)
				text.Insert(0, ItemCollectionItem.ComputeCustomer(494));

			while (text.Length > 8)
			{
				var current = text.ToString();

				// When there is an exponent, the character before 'E' is removed so the exponent
				// survives; for example, "1.23456789E+20" shrinks to "1.23E+20". Without an
				// exponent the tail is cut.
				if (current.LastIndexOf('E') != -1)
					text.Remove(current.LastIndexOf('E') - 1, 1);
				else
					text.Remove(text.Length - 1, 1);
			}

			WriteString(text.ToString(), b);
		}

		internal static int ReadInt([NotNull] byte[] b)
		{
			return ReadInt(b, false);
		}

		internal static int ReadInt([NotNull] byte[] b, bool emptyAsBlank)
		{
			// Blank text maps to -4 or 0 depending on emptyAsBlank; negative numbers read from the buffer
			// throw.
			var value = ReadString(b).Trim();

			if (value.Length == 0)
				return emptyAsBlank ? -4 : 0;

			// One specific text maps to -5, and WriteInt writes the same text for -5.
			if (string.Compare(value, ItemCollectionItem.ComputeCustomer(2932), StringComparison.Ordinal) == 0)
				return -5;

			// int.Parse throws FormatException on non-numeric text such as "12a".
			var num = int.Parse(value, CultureInfo.InvariantCulture);
			if (num < 0)
				throw new AwnIllegalNumberException(num);
			return num;
		}

		internal static void WriteInt(int value, [NotNull] byte[] b)
		{
			switch (value)
			{
				// The sentinels -5 and -4 bypass the range check in the default branch.
				case -5:
					WriteString(ItemCollectionItem.ComputeCustomer(2932), b);
					break;
				case -4:
					WriteString(ItemCollectionItem.ComputeCustomer(2944), b);
					break;
				default:
					// Ordinary values must lie between 0 and 9999; for example, 10000 or -1
					// throws.
					if (value < 0 || value > 9999)
						throw new AwnIllegalNumberException(value);

					WriteString(value.ToString(ItemCollectionItem.ComputeCustomer(2956), CultureInfo.InvariantCulture), b);
					break;
			}
		}

		internal static string ReadString([NotNull] byte[] b)
		{
			// TrimEnd with an empty array removes trailing white space, so padding spaces are
			// dropped.
			return ReadRawString(b).TrimEnd(new char[]{});
		}

		internal static string ReadRawString([NotNull] byte[] b)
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

		internal static void WriteString([NotNull] string value, [NotNull] byte[] b)
		{
			try
			{
				var enc = Encoding.Unicode;

				int len;

				// Short text is first padded with spaces to half the buffer length; for example,
				// "ab" in an 8-byte buffer becomes "ab  ". Both branches then trim or append until
				// the UTF-16 byte count reaches b.Length.
				if (value.Length * 2 < b.Length)
				{
					value += new string(' ', b.Length / 2 - value.Length);
					len = enc.GetByteCount(value);

					// Text is removed one char at a time, because a surrogate pair counts as two
					// chars.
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

				// Only b.Length bytes are copied, so any overshoot left by the appending loop is
				// dropped.
				Array.Copy(enc.GetBytes(value), b, b.Length);
			}
			catch (NotSupportedException nse)
			{
				Trace.WriteLine(ItemCollectionItem.ComputeCustomer(3006) + nse.Message);
				Trace.Write(nse.StackTrace);

				// If encoding fails, the buffer is filled with byte 32, the ASCII value of a
				// space.
				for (var i = 0; i < b.Length; i++)
					b[i] = 32;
			}
		}

	}
}
