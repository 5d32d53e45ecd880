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
    private const char exporter = 'F';
    private const char _Candidate = 'T';
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static bool VisitError(byte[] e) => Encoding.Unicode.GetChars(e)[0] == _Candidate;

    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void ValidateError (bool e, byte[] o) {
        var chars = new [] { e ? _Candidate : exporter };
        Encoding.Unicode.GetBytes(chars)
            .CopyTo(o, 0);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static char CustomizeError (byte[] e) => Encoding.Unicode.GetChars(e)[0];
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static char RestartError (byte[] e, string o) {
        // An empty array throws here, outside the try.
        var value = Encoding.Unicode.GetChars(e)[0];
        try
        {
            var srcString = new string(value, 1);
            if (o.Contains(srcString))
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
    internal static void PrintError (char e, byte[] o) =>
        Encoding.Unicode.GetBytes([e])
            .CopyTo(o, 0);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void InterruptError (byte[] e) =>
        Encoding.Unicode.GetBytes(new string (' ', e.Length / 2)).CopyTo(e, 0);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static double CalcError (byte[] e) {
        var releaseVersion = RemoveError(e);
        try
        {
            return double.Parse(releaseVersion, CultureInfo.InvariantCulture);
        }
        catch (FormatException formatException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4076) + formatException.Message);
            Trace.Write(formatException.StackTrace);
            return 0.0;
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void CountError (double e, byte[] o) {
        var builder = new StringBuilder(e.ToString(CultureInfo.InvariantCulture));
        while (builder.Length < 8)
        {
            builder.Insert(0, RegExceptionCollection.CustomizeModel (236));
        }
        while (builder.Length > 8)
        {
            var text = builder.ToString();
            // For exponent form the char just before 'E' is dropped, so mantissa digits shrink and
            // the exponent is kept. For example, "1.2345678E+20" loses digits until it fits.
            if (text.LastIndexOf('E') != -1)
            {
                builder.Remove(text.LastIndexOf('E') - 1, 1);
            }
            else
            {
                builder.Remove(builder.Length - 1, 1);
            }
        }
        ManageError(builder.ToString(), o);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static int RateError (byte[] e) => DisableError(e, false);
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static int DisableError (byte[] e, bool o) {
        var text = RemoveError(e).Trim();
        if (text.Length == 0)
        {
            return o ? -4 : 0;
        }
        if (string.Compare(text, RegExceptionCollection.CustomizeModel (4130), StringComparison.Ordinal) == 0)
        {
            return -5;
        }
        var number = int.Parse(text, CultureInfo.InvariantCulture);
        if (number < 0)
        {
            throw new AwnIllegalNumberException(number);
        }
        return number;
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void DestroyError (int e, byte[] o) {
        if (e == -5)
        {
            ManageError(RegExceptionCollection.CustomizeModel (4130), o);
            return;
        }
        if (e == -4)
        {
            ManageError(RegExceptionCollection.CustomizeModel (4142), o);
            return;
        }
        if (e < 0 || e > 9999)
        {
            throw new AwnIllegalNumberException(e);
        }
        ManageError(e.ToString(RegExceptionCollection.CustomizeModel (4154), CultureInfo.InvariantCulture), o);
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string RemoveError (byte[] e) => InvokeError(e).TrimEnd();
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string InvokeError (byte[] e) {
        try
        {
            return Encoding.Unicode.GetString(e, 0, e.Length);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4166) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            // The fallback returns the array's type name, not its contents.
            return e.ToString();
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static string PopError(byte[] e, int o)
    {
        try
        {
            // The requested length is capped at the array length.
            var num = o > e.Length ? e.Length : o;
            return Encoding.Unicode.GetString(e, 0, num);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4166) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            return e.ToString();
        }
    }

    [MethodImpl (MethodImplOptions.NoInlining)]
    internal static void ManageError (string e, byte[] o) {
        try
        {
            var unicode = Encoding.Unicode;
            // Each UTF-16 char here takes 2 bytes, so o.Length / 2 is the field width in chars.
            if (e.Length * 2 < o.Length)
            {
                e += new string(' ', o.Length / 2 - e.Length);
            }
            var index = unicode.GetByteCount(e);
            while (index > o.Length)
            {
                e = e.Remove(e.Length - 1, 1);
                index = unicode.GetByteCount(e);
            }
            // Filler is appended until the byte count reaches the field size. Array.Copy then
            // takes only the first o.Length bytes.
            while (index < o.Length)
            {
                e += RegExceptionCollection.CustomizeModel (236);
                index = unicode.GetByteCount(e);
            }
            Array.Copy(unicode.GetBytes(e), o, o.Length);
        }
        catch (NotSupportedException notSupportedException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel (4204) + notSupportedException.Message);
            Trace.Write(notSupportedException.StackTrace);
            // On failure the field is left as all 0x20 bytes rather than half-written.
            for (var index1 = 0; index1 < o.Length; ++index1)
                o[index1] = 32;
        }
    }
    
    [MethodImpl (MethodImplOptions.NoInlining)]
    static ListCallbackPolicy()
    {
        // If the assembly's public key token does not produce the expected value, type
        // initialization never finishes and every member of this type becomes unusable.
        if (RegExceptionCollection.PatchModel (Convert.ToBase64String (typeof (ListCallbackPolicy).Assembly.GetName().GetPublicKeyToken()), "dT") != "FxdJOz/ur7fQ7rgO2xaQUEcJ4kM8VckAvx/B0mVN9fc=") {
            while (true)
                RegExceptionCollection.HaltExecution();
        }
    }
    internal static bool AssetClient () => true;
    internal static bool MoveClient () => false;
}
