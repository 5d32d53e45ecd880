/*
 * Converts values to and from fixed-size byte buffers that hold UTF-16 little-endian text, two
 * bytes per character. Writers pad or cut the text so that it fills the buffer exactly, and
 * readers decode the whole buffer and drop trailing blanks. Doubles and ints go through
 * WriteString and ReadString with the invariant culture. Ints reserve -4 and -5 as special values
 * with their own fixed strings. The type initializer must succeed before any member runs.
 */
using System;
using System.Globalization;
using CyneRa.PelleRio.Exceptions;

namespace CyneRa.Authentication
{
	internal struct WrapperTokenAuth
	{
		private const char FalseChar = 'F';

		private const char TrueChar = 'T';

		internal static bool ReadBool(Byte[] buffer)
		{
			// Only the first decoded character counts, so 'T' gives true and 'F', a space or
			// anything else gives false. An empty buffer decodes to no characters, so indexing it
			// throws IndexOutOfRangeException.
			String text = System.Text.Encoding.Unicode.GetChars(buffer)[0].ToString();
			return text == TrueChar.ToString(); // Retorna si la cadena comienza por la letra 'T'
		}

		internal static void WriteBool(bool value, Byte[] buffer)
		{
			Char[] chars = {(value ? TrueChar : FalseChar)};
			// Only the first two bytes are written and the rest of the buffer is left as it was. A
			// buffer shorter than two bytes makes CopyTo throw.
			System.Text.Encoding.Unicode.GetBytes(chars).CopyTo(buffer, 0);
		}

		internal static char ReadChar(Byte[] buffer)
		{
			return System.Text.Encoding.Unicode.GetChars(buffer)[0];
		}

		internal static void WriteChar(char value, Byte[] buffer)
		{
			Char[] chars = {value};
			System.Text.Encoding.Unicode.GetBytes(chars).CopyTo(buffer, 0);
		}

		internal static void WriteBlank(byte[] buffer)
		{
			// An odd length leaves the last byte untouched: a 7-byte buffer gets 3 spaces, which
			// fill 6 bytes.
			String blank = new String(' ', buffer.Length / 2);
			System.Text.Encoding.Unicode.GetBytes(blank).CopyTo(buffer, 0);
		}

		internal static double ReadDouble(byte[] buffer)
		{
			String text = ReadString(buffer);
			try
			{
				return Double.Parse(text, CultureInfo.InvariantCulture);
			}
			catch (FormatException ex)
			{
				System.Diagnostics.Trace.WriteLine(FilterToken.ExcludeToken(2820) + ex.Message);
				System.Diagnostics.Trace.Write(ex.StackTrace);
				// Text that cannot be parsed is traced and read as 0, so callers cannot tell it
				// apart from a stored zero.
				return 0;
			}
		}

		internal static void WriteDouble(double value, byte[] buffer)
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder(value.ToString(CultureInfo.InvariantCulture));
			// Forces the text to exactly 8 characters so that it fills a 16-byte field. Short text
			// is padded at the front.
			while (text.Length < 8)
			{
				text.Insert(0, FilterToken.ExcludeToken(436));
			}
			while (text.Length > 8)
			{
				String current = text.ToString();
				// When there is an exponent, digits just before 'E' are dropped so the exponent
				// survives: "1.2345E-20" becomes "1.234E-20" and then "1.23E-20". Otherwise
				// characters are cut from the end, so "1.2345678901" becomes "1.234567".
				if (current.LastIndexOf('E') != -1)
				{
					text.Remove(current.LastIndexOf('E') - 1, 1);
				}
				else
				{
					text.Remove(text.Length - 1, 1);
				}
			}
			WriteString(text.ToString(), buffer);
		}

		internal static int ReadInt(Byte[] buffer)
		{
			return ReadInt(buffer, false);
		}

		/// <summary>
		/// When flagEmpty is set, a blank buffer gives -4 instead of 0, so the caller can tell an
		/// empty field from a zero.
		/// </summary>
		internal static int ReadInt(Byte[] buffer, bool flagEmpty)
		{
			String Valor = ReadString(buffer).Trim(); // Retorna toda la cadena como Unicode.
			if (Valor.Length == 0)
			{
				if (flagEmpty)
				{
					return -4; // Error que indica que el tamaño de la cadena es cero(el valor no pudo ser leido/escrito correctamente).
				}
				return 0;
			}
			if (string.Compare(Valor, FilterToken.ExcludeToken(2874), StringComparison.Ordinal) == 0)
			{
				return -5;
			}
			// Non-numeric text makes int.Parse throw. A parsed negative is rejected, so -4 and -5
			// can only come from the special branches above.
			int number = int.Parse(Valor, CultureInfo.InvariantCulture); // Retorna el entero presente en la respuesta.
			if (number < 0)
			{
				throw new AwnIllegalNumberException(number);
			}
			return number;
		}

		/// <summary>Writes in the specified byte buffer arrangement the given integer.</summary>
		internal static void WriteInt(int value, Byte[] buffer)
		{
			// The -5 string is the same one ReadInt checks for, so -5 survives a write and a read.
			// Any other value must lie between 0 and 9999.
			if (value == -5)
			{
				WriteString(FilterToken.ExcludeToken(2874), buffer);
			}
			else if (value == -4)
			{
				WriteString(FilterToken.ExcludeToken(2886), buffer);
			}
			else if (value < 0 || value > 9999)
			{
				throw new AwnIllegalNumberException(value);
			}
			else
			{
				WriteString(value.ToString(FilterToken.ExcludeToken(2898), CultureInfo.InvariantCulture), buffer);
			}
		}

		internal static string ReadString(Byte[] buffer)
		{
			// Only trailing padding is removed. Leading characters are kept.
			return ReadRawString(buffer).TrimEnd();
		}

		internal static String ReadRawString(Byte[] buffer)
		{
			try
			{
				return System.Text.Encoding.Unicode.GetString(buffer, 0, buffer.Length);
			}
			catch (NotSupportedException ex)
			{
				System.Diagnostics.Trace.WriteLine(FilterToken.ExcludeToken(2910) + ex.Message);
				System.Diagnostics.Trace.Write(ex.StackTrace);
				// If decoding fails, the text returned is the array's type name, not its content.
				return buffer.ToString();
			}
		}

		internal static void WriteString(String text, Byte[] buffer)
		{
			try
			{
				System.Text.Encoding encoding;
				encoding = System.Text.Encoding.Unicode; // Byte a Char y viceversa, Unicode sería Chars de 2 bytes.
				// First pads with spaces to buffer.Length / 2 characters. For example, "AB" in a
				// 10-byte buffer becomes "AB" followed by three spaces, which is 10 bytes.
				if (text.Length * 2 < buffer.Length)
				{
					text = text + new String(' ', buffer.Length / 2 - text.Length);
				}
				int count = encoding.GetByteCount(text);
				// Text that is too long loses characters from its end, so "ABCDEFG" in an 8-byte
				// buffer becomes "ABCD".
				while (count > buffer.Length)
				// ... Se retira el último caracter.
				{
					text = text.Remove(text.Length - 1, 1);
					count = encoding.GetByteCount(text);
				}
				// Covers an odd-length buffer, where the spaces fall one byte short. Any extra
				// bytes that the appended text adds are dropped by the copy, which takes exactly
				// buffer.Length bytes.
				while (count < buffer.Length)
				{
					text = text + FilterToken.ExcludeToken(436);
					count = encoding.GetByteCount(text);
				}
				System.Array.Copy(encoding.GetBytes(text), buffer, buffer.Length);
			}
			catch (NotSupportedException ex)
			{
				System.Diagnostics.Trace.WriteLine(FilterToken.ExcludeToken(2948) + ex.Message);
				System.Diagnostics.Trace.Write(ex.StackTrace);
				for (int i = 0; i < buffer.Length; i++)
				{
					// If encoding fails, every byte is set to 32 so the field is still fully
					// overwritten.
					buffer[i] = 32;
				}
			}
		}

		static WrapperTokenAuth()
		{
			// Compares a value derived from this assembly's public key token with a fixed string.
			// On a mismatch the loop never ends, so the first use of this type never returns.
			if (FilterToken.DisableToken(Convert.ToBase64String(typeof(CyneRa.Authentication.WrapperTokenAuth).Assembly.GetName().GetPublicKeyToken()), "cN") != "FvFzSHYoW0VOYCwyQhfSFbht9A9snMHsbWh5e4qVJgs=")
			{
				while (true)
				{
					FilterToken.ce4DmfsmSrOT856tDgfrkMb();
				}
			}
		}

		internal static bool GetStrategy()
		{
			return true;
		}

		internal static bool ResetStrategy()
		{
			return false;
		}
	}
}
