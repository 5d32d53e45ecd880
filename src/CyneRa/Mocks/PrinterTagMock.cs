/*
 * Converts single values to and from fixed-size byte buffers holding UTF-16 little-endian text,
 * two bytes per character, padded with trailing spaces. Numbers and booleans are stored as their
 * text: booleans as one flag character and numbers as invariant-culture digits. The Read methods
 * build on ReadRawString and ReadString and the Write methods on WriteString, so every field is
 * space-padded text that fills the whole buffer. Most reads turn decoding failures into a default
 * value, while WriteInt and ReadInt throw on out-of-range numbers.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using CyneRa.PelleRio.Exceptions;

namespace CyneRa.Mocks
{
	internal struct PrinterTagMock
	{
		const char FalseChar = 'F';

		const char TrueChar = 'T';

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ReadBool(byte[] buffer)
		{
			// An empty buffer yields no characters, so indexing throws and is caught, giving
			// false; any first character other than 'T' also reads as false.
			try
			{
				return Encoding.Unicode.GetChars(buffer)[0] == TrueChar;
			}
			catch (Exception exception)
			{
				Trace.Write(exception.StackTrace);
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteBool(bool value, byte[] target)
		{
			char[] toAdd = { value ? TrueChar : FalseChar };
			// Writes only the first two bytes; the rest of the target keeps its old content.
			Encoding.Unicode.GetBytes(toAdd).CopyTo(target, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static char ReadChar(byte[] buffer)
		{
			try
			{
				return Encoding.Unicode.GetChars(buffer)[0];
			}
			catch (Exception ex)
			{
				Trace.Write(ex.StackTrace);
				return ' ';
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static char ReadChar(byte[] buffer, string allowed)
		{
			// Returns '\0' both when the first character is not in allowed and when decoding
			// fails, so callers cannot tell the two apart.
			char result;

			try
			{
				char firstChar = Encoding.Unicode.GetChars(buffer)[0];
				string firstCharText = new string(firstChar, 1);
				if (allowed.Contains(firstCharText))
				{
					result = firstChar;
				}
				else
				{
					result = '\0';
				}
			}
			catch (Exception)
			{
				result = '\0';
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteChar(char value, byte[] target)
		{
			char[] toAdd = { value };
			Encoding.Unicode.GetBytes(toAdd).CopyTo(target, 0);
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteBlank(byte[] buffer)
		{
			// An odd-length buffer gets one space fewer than half its length, and its last byte is
			// left unchanged.
			string emptyVal = new string(' ', buffer.Length / 2);
			Encoding.Unicode.GetBytes(emptyVal).CopyTo(buffer, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double ReadDouble(byte[] buffer)
		{
			try
			{
				// Trailing padding is already trimmed, and the text is parsed with the invariant
				// culture, so a comma decimal separator is not accepted.
				string valueAsString = ReadString(buffer);
				return double.Parse(valueAsString, CultureInfo.InvariantCulture);
			}
			catch (FormatException fEx)
			{
				Trace.WriteLine(Definitions.ExceptionPoolDef.VisitTag(0xFEC) + fEx.Message);
				Trace.Write(fEx.StackTrace);
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteDouble(double value, byte[] target)
		{
			StringBuilder text = new StringBuilder(value.ToString(CultureInfo.InvariantCulture));
			// Short values are padded at the front, so the number text stays to the right of a
			// fixed eight-character field.
			while (text.Length < 8)
			{
				text.Insert(0, Definitions.ExceptionPoolDef.VisitTag(0xEC));
			}
			while (text.Length > 8)
			{
				string current = text.ToString();
				// For exponent form, mantissa digits just before the 'E' are dropped so the
				// exponent survives: "1.23456789E-05" (14 chars) loses six digits and becomes
				// "1.23E-05".
				if (current.LastIndexOf('E') != -1)
				{
					text.Remove(current.LastIndexOf('E') - 1, 1);
				}
				else
				{
					text.Remove(text.Length - 1, 1);
				}
			}
			WriteString(text.ToString(), target);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadInt(byte[] buffer)
		{
			return ReadInt(buffer, false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadInt(byte[] buffer, bool emptyAsBlank)
		{
			// Parse errors from int.Parse are not caught and reach the caller.
			string text = ReadString(buffer).Trim();
			if (text.Length == 0)
			{
				// A blank field reads as -4 only when emptyAsBlank is set, so -4 from WriteInt
				// reads back as -4 only on that overload.
				return emptyAsBlank ? -4 : 0;
			}
			if (string.Compare(text, Definitions.ExceptionPoolDef.VisitTag(0x1022), StringComparison.Ordinal) == 0)
			{
				return -5;
			}
			int number = int.Parse(text, CultureInfo.InvariantCulture);
			if (number < 0)
			{
				throw new AwnIllegalNumberException(number);
			}
			return number;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteInt(int value, byte[] target)
		{
			// -5 and -4 are the same codes ReadInt returns, so a value written here reads back
			// unchanged.
			if (value == -5)
			{
				WriteString(Definitions.ExceptionPoolDef.VisitTag(0x1022), target);
			}
			else if (value == -4)
			{
				WriteString(Definitions.ExceptionPoolDef.VisitTag(0x102E), target);
			}
			else if (value < 0 || value > 9999)
			{
				// Values above 9999 are rejected before formatting, which keeps the number within
				// the format used below.
				throw new AwnIllegalNumberException(value);
			}
			else
			{
				WriteString(value.ToString(Definitions.ExceptionPoolDef.VisitTag(0x103A), CultureInfo.InvariantCulture), target);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ReadString(byte[] buffer)
		{
			// Removes the space padding added by WriteString, along with any other trailing
			// whitespace.
			return ReadRawString(buffer).TrimEnd();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ReadRawString(byte[] buffer)
		{
			try
			{
				return Encoding.Unicode.GetString(buffer, 0, buffer.Length);
			}
			catch (NotSupportedException nsEx)
			{
				Trace.WriteLine(Definitions.ExceptionPoolDef.VisitTag(0x1046) + nsEx.Message);
				Trace.Write(nsEx.StackTrace);
				return buffer.ToString();
			}
			catch (Exception ex)
			{
				Trace.Write(ex.StackTrace);
				return string.Empty;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string ReadRawString(byte[] buffer, int maxLength)
		{
			try
			{
				// maxLength is a byte count, capped at the buffer length; a negative value is not
				// caught and throws.
				int length = maxLength > buffer.Length ? buffer.Length : maxLength;
				return Encoding.Unicode.GetString(buffer, 0, length);
			}
			catch (NotSupportedException nsEx)
			{
				Trace.WriteLine(Definitions.ExceptionPoolDef.VisitTag(0x1046) + nsEx.Message);
				Trace.Write(nsEx.StackTrace);
				return buffer.ToString();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteString(string value, byte[] target)
		{
			try
			{
				Encoding encoding = Encoding.Unicode;
				// Pads to half the target length in characters; the loops below then make the byte
				// count match exactly.
				if (value.Length * 2 < target.Length)
				{
					value += new string(' ', target.Length / 2 - value.Length);
				}
				int length = encoding.GetByteCount(value);
				// Longer values are truncated from the end, one character at a time, until they
				// fit.
				while (length > target.Length)
				{
					value = value.Remove(value.Length - 1, 1);
					length = encoding.GetByteCount(value);
				}
				while (length < target.Length)
				{
					value += Definitions.ExceptionPoolDef.VisitTag(0xEC);
					length = encoding.GetByteCount(value);
				}
				// Copies exactly target.Length bytes, dropping any extra bytes from an
				// overshooting pad.
				Array.Copy(encoding.GetBytes(value), target, target.Length);
			}
			catch (NotSupportedException nsEx)
			{
				Trace.WriteLine(Definitions.ExceptionPoolDef.VisitTag(0x106C) + nsEx.Message);
				Trace.Write(nsEx.StackTrace);
				for (int i = 0; i < target.Length; i++)
				{
					target[i] = (byte)' ';
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static PrinterTagMock()
		{
			// Compares a value derived from the assembly's public key token with a fixed string;
			// on mismatch the type initializer never returns, so the first use of this type
			// blocks.
			if (Definitions.ExceptionPoolDef.ManageTag(Convert.ToBase64String(typeof(PrinterTagMock).Assembly.GetName().GetPublicKeyToken()), "iT") != "HEFk1W61Rq8S/r6TSbaW1d/ttP/aP7Jxed8/zkj4YnU=")
			{
				while (true)
				{
					Definitions.ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();
				}
			}
		}

		/// <summary>
		/// Returns a constant and reads no state.
		/// </summary>
		internal static bool SortInitializer()
		{
			return true;
		}

		internal static bool RegisterInitializer()
		{
			return false;
		}
	}
}
