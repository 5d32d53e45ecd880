/*
 * Converts values to and from fixed-width UTF-16 byte fields. Readers decode the buffer with
 * Encoding.Unicode and interpret the text. Writers format the value and fit it to the buffer.
 * ReadString underlies ReadDouble and ReadInt, and WriteString underlies WriteDouble and WriteInt,
 * so for those the caller's buffer length sets the field width. Integers use -4 and -5 as
 * sentinels that map to special texts. A static constructor checks the assembly's public key token
 * before any member can run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using CyneRa.PelleRio.Exceptions;
using CyneRa.Collections;
namespace PelleRio.Net.Polices;

internal struct ListCallbackPolicy
{
    private const char FalseChar = 'F';
    private const char TrueChar = 'T';
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static bool ReadBool(byte[] buffer) => Encoding.Unicode.GetChars(buffer)[0] == TrueChar;

    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteBool (bool value, byte[] buffer) {
        // Only the first two bytes are written; the rest of the buffer keeps its old contents.
        var chars = new [] { value ? TrueChar : FalseChar };
        Encoding.Unicode.GetBytes(chars)
            .CopyTo(buffer, 0);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static char ReadChar (byte[] buffer) => Encoding.Unicode.GetChars(buffer)[0];
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static char ReadChar (byte[] buffer, string allowed) {
        // Returns the char only if it occurs in allowed, so with "ABC" a decoded 'B' gives 'B' and
        // 'x' gives '\0'. A null allowed throws inside the try and also yields '\0'.
        var value = Encoding.Unicode.GetChars(buffer)[0];
        try
        {
            var srcString = new string(value, 1);
            if (allowed.Contains(srcString))
            {
                return value;
            }
        }
        catch (Exception)
        {
        }
        return '\0';
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteChar (char value, byte[] buffer) =>
        Encoding.Unicode.GetBytes([value])
            .CopyTo(buffer, 0);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteBlank (byte[] buffer) =>
        Encoding.Unicode.GetBytes(new string (' ', buffer.Length / 2)).CopyTo(buffer, 0);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static double ReadDouble (byte[] buffer) {
        // Trailing blanks are already trimmed. Empty or unparseable text is traced and read as
        // 0.0.
        var text = ReadString(buffer);
        try
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
        catch (FormatException formatException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4076) + formatException.Message);
            Trace.Write(formatException.StackTrace);
            return 0.0;
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteDouble (double value, byte[] buffer) {
        // The text is shaped to exactly 8 chars, which is 16 bytes once written.
        var builder = new StringBuilder(value.ToString(CultureInfo.InvariantCulture));
        while (builder.Length < 8)
        {
            builder.Insert(0, RegExceptionCollection.CustomizeModel (236));
        }
        // With an exponent, the digit before 'E' is dropped so the exponent survives.
        // "1.2345678E-05" shrinks step by step to "1.23E-05". Without one, the tail is cut, so
        // "1.2345678901" becomes "1.234567".
        while (builder.Length > 8)
        {
            var text = builder.ToString();
            if (text.LastIndexOf('E') != -1)
            {
                builder.Remove(text.LastIndexOf('E') - 1, 1);
            }
            else
            {
                builder.Remove(builder.Length - 1, 1);
            }
        }
        WriteString(builder.ToString(), buffer);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static int ReadInt (byte[] buffer) => ReadInt(buffer, false);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static int ReadInt (byte[] buffer, bool emptyAsBlank) {
        // Trims both ends, unlike ReadString, which trims only trailing blanks, so "  42  " reads
        // as 42.
        var text = ReadString(buffer).Trim();
        if (text.Length == 0)
        {
            // A blank field gives -4 if the caller asks for blanks to be marked, else 0.
            return emptyAsBlank ? -4 : 0;
        }
        if (string.Compare(text, RegExceptionCollection.CustomizeModel (4130), StringComparison.Ordinal) == 0)
        {
            return -5;
        }
        // Non-numeric text makes int.Parse throw. Parsed negatives are rejected below, so -4 and
        // -5 come only from the two cases above.
        var number = int.Parse(text, CultureInfo.InvariantCulture);
        if (number < 0)
        {
            throw new AwnIllegalNumberException(number);
        }
        return number;
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteInt (int value, byte[] buffer) {
        // -5 is written as the same text that ReadInt maps back to -5.
        if (value == -5)
        {
            WriteString(RegExceptionCollection.CustomizeModel (4130), buffer);
            return;
        }
        if (value == -4)
        {
            WriteString(RegExceptionCollection.CustomizeModel (4142), buffer);
            return;
        }
        // Other values must lie between 0 and 9999 inclusive.
        if (value < 0 || value > 9999)
        {
            throw new AwnIllegalNumberException(value);
        }
        WriteString(value.ToString(RegExceptionCollection.CustomizeModel (4154), CultureInfo.InvariantCulture), buffer);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string ReadString (byte[] buffer) => ReadRawString(buffer).TrimEnd();
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string ReadRawString (byte[] buffer) {
        try
        {
            return Encoding.Unicode.GetString(buffer, 0, buffer.Length);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4166) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            return buffer.ToString();
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string ReadRawString(byte[] buffer, int maxLength)
    {
        try
        {
            // maxLength counts bytes and is clamped to the buffer, so 10 on a 6-byte buffer
            // decodes 6 bytes, which is 3 chars.
            var num = maxLength > buffer.Length ? buffer.Length : maxLength;
            return Encoding.Unicode.GetString(buffer, 0, num);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4166) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            return buffer.ToString();
        }
    }

    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void WriteString (string value, byte[] buffer) {
        try
        {
            var unicode = Encoding.Unicode;
            // Each UTF-16 char here takes 2 bytes, so buffer.Length / 2 is the field width in chars.
            if (value.Length * 2 < buffer.Length)
            {
                // Right-pads with spaces, so "AB" in a 10-byte buffer becomes "AB   ".
                value += new string(' ', buffer.Length / 2 - value.Length);
            }
            var index = unicode.GetByteCount(value);
            // Drops chars from the end until the encoding fits, so "ABCDE" in a 4-byte buffer
            // becomes "AB".
            while (index > buffer.Length)
            {
                value = value.Remove(value.Length - 1, 1);
                index = unicode.GetByteCount(value);
            }
            // Filler is appended until the byte count reaches the field size. Array.Copy then
            // takes only the first buffer.Length bytes.
            while (index < buffer.Length)
            {
                value += RegExceptionCollection.CustomizeModel (236);
                index = unicode.GetByteCount(value);
            }
            Array.Copy(unicode.GetBytes(value), buffer, buffer.Length);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4204) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            // On failure, every byte of the field is set to 32.
            for (var index1 = 0; index1 < buffer.Length; ++index1)
                buffer[index1] = 32;
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    static ListCallbackPolicy()
    {
        // Runs before first use of any member. On a mismatch, it loops on HaltExecution forever,
        // so type initialization never completes.
        if (RegExceptionCollection.PatchModel (Convert.ToBase64String (typeof (ListCallbackPolicy).Assembly.GetName().GetPublicKeyToken()), "dT") != "FxdJOz/ur7fQ7rgO2xaQUEcJ4kM8VckAvx/B0mVN9fc=") {
            while (true)
                RegExceptionCollection.HaltExecution();
        }
    }
    /// <summary>
    /// These two return fixed values and read no state.
    /// </summary>
    internal static bool AssetClient () => true;
    internal static bool MoveClient () => false;
}
