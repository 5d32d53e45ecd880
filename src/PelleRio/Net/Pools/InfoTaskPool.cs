/*
 * Packs at most 4006 bytes of payload into a frame made of a marker field, a length field and the
 * payload, and moves that frame to and from streams. ReadData and ReadDataAsync fill the payload
 * from whatever remains of a source stream and set the marker and length to match. SaveToStream
 * writes the optional header, then marker, length and payload in that order, and LoadFromStream
 * reads them back in the same order. The marker and length buffers are filled and read in place,
 * so their sizes fix how many bytes each field takes on the wire. The async methods mirror the
 * sync ones, and the overloads without a token cancel after 20 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using PelleRio.Net.Polices;
using CyneRa.Collections;

namespace PelleRio.Net.Pools;

internal sealed partial class InfoTaskPool : AwnObject
{
    /// <summary>
    /// Upper limit on the payload, used both when filling it from a source stream and when checking
    /// a length read back from a frame.
    /// </summary>
    private const int MaxDataLength = 4006;
    /// <summary>
    /// Encoded length field, written by SetLength and decoded by GetLength; its array size is the
    /// number of bytes the field takes in a frame.
    /// </summary>
    private readonly byte[] m_Length;
    /// <summary>
    /// Encoded marker field, read and written whole, so its array size is the marker's width in a
    /// frame.
    /// </summary>
    private readonly byte[] m_Marker;
    /// <summary>
    /// Payload bytes. Every path that fills it keeps it at or below MaxDataLength.
    /// </summary>
    private byte[] m_Data;

    private byte[] Data
    {
        get => m_Data;
        
        set
        {
            // Clamps to the limit, so a 5000-byte value keeps only its first 4006 bytes. The
            // stored array is always a fresh copy, not the caller's array.
            int length = value.Length > MaxDataLength ? MaxDataLength : value.Length;
            m_Data = new byte[length];
            Array.Copy(value, m_Data, length);
        }
    }

    #region Accessors

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLength(int length)
    {
        // An AwnIllegalNumberException from the encoder is traced and swallowed, which leaves
        // m_Length as it was.
        try
        {
            ListCallbackPolicy.WriteInt(length, m_Length);
        }
        catch (AwnIllegalNumberException exception)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel(924) + exception.Message);
            Trace.Write(exception.StackTrace);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLength()
    {
        try
        {
            // If decoding fails, the value is traced and -1 is returned instead of throwing.
            return ListCallbackPolicy.ReadInt(m_Length);
        }
        catch (Exception exception) when (exception is AwnIllegalNumberException || exception is FormatException || exception is OverflowException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel(994) + exception.Message);
            Trace.Write(exception.StackTrace);
            // Negative, so LoadFromStream rejects a length it cannot read.
            return -1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMarker(ExtraInfo value)
    {
        // The enum value is stored as a char in the marker buffer, and GetMarker casts it back the
        // same way.
        ListCallbackPolicy.WriteChar((char)value, m_Marker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ExtraInfo GetMarker()
    {
        return (ExtraInfo)ListCallbackPolicy.ReadChar(m_Marker);
    }

    #endregion
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override object Clone()
    {
        // Returns a new instance built from this one through the copy constructor.
        return new InfoTaskPool(this);
    }

    /// <summary>False means Fail</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadData(Stream stream)
    {
        // Takes whatever is left from the current position, capped at the limit. With 10000 bytes
        // remaining, count is 4006 and the marker is Normal. With 1500 remaining, count is 1500
        // and the marker is Low.
        long remaining = stream.Length - stream.Position;
        int count = remaining >= MaxDataLength ? MaxDataLength : (int)remaining;
        byte[] field = new byte[count];
        // With nothing remaining, count is 0 and no read happens. The payload becomes empty, the
        // marker Low and the length 0.
        if (count > 0 && stream.Read(field, 0, count) != count)
        {
            return false;
        }
        // Fields change only after a full read, so a short read returns false and leaves the old
        // payload, marker and length untouched.
        m_Data = field;
        SetMarker((count == MaxDataLength) ? ExtraInfo.Normal : ExtraInfo.Low);
        SetLength(count);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> ReadDataAsync(Stream inputStream, CancellationToken cancellationToken)
    {
        long remaining = inputStream.Length - inputStream.Position;
        int count = remaining >= MaxDataLength ? MaxDataLength : (int)remaining;
        byte[] field = new byte[count];
        if (count > 0 && await inputStream.ReadAsync(field, 0, count, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != count)
        {
            return false;
        }
        m_Data = field;
        SetMarker((count == MaxDataLength) ? ExtraInfo.Normal : ExtraInfo.Low);
        SetLength(count);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool LoadFromStream(Stream inputStream, bool loadHeader)
    {
        // Reads in the same order SaveToStream writes: optional header, marker, length, payload.
        // Any short read of a fixed field returns false.
        if (loadHeader && !Header.LoadFromStream(inputStream))
        {
            return false;
        }
        if (inputStream.Read(m_Marker, 0, m_Marker.Length) != m_Marker.Length)
        {
            return false;
        }
        if (inputStream.Read(m_Length, 0, m_Length.Length) != m_Length.Length)
        {
            return false;
        }
        int length = GetLength();
        // Rejects a length that could not be decoded (-1) or that goes past the limit, before any
        // payload buffer is allocated.
        if (length < 0 || length > MaxDataLength)
        {
            return false;
        }
        // Reuses the existing payload array when its size already matches the stored length.
        if (m_Data.Length != length)
        {
            m_Data = new byte[length];
        }
        // A zero-length frame is complete once the length field is read.
        if (m_Data.Length == 0)
        {
            return true;
        }
        // One Read may return fewer bytes than asked for, so the loop keeps reading into the
        // remaining slice. For a length of 4006 and a first read of 2000, the next call asks for
        // 2006 bytes at offset 2000. A read of 0 means the stream ended early.
        int received = inputStream.Read(m_Data, 0, m_Data.Length);
        while (received != GetLength())
        {
            int read = inputStream.Read(m_Data, received, GetLength() - received);
            if (read == 0)
            {
                return false;
            }
            received += read;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task<bool> LoadFromStreamAsync(Stream inputStream, bool loadHeader)
    {
        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        // The 20-second source is disposed when the call completes, and the token is passed on to
        // every read.
        return await LoadFromStreamAsync(inputStream, loadHeader, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task<bool> LoadFromStreamAsync(Stream inputStream, bool loadHeader, CancellationToken cancellationToken)
    {
        if (loadHeader && !await Header.LoadFromStreamAsync(inputStream, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            return false;
        }
        if (await inputStream.ReadAsync(m_Marker, 0, m_Marker.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != m_Marker.Length)
        {
            return false;
        }
        if (await inputStream.ReadAsync(m_Length, 0, m_Length.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != m_Length.Length)
        {
            return false;
        }
        int length = GetLength();
        if (length < 0 || length > MaxDataLength)
        {
            return false;
        }
        if (m_Data.Length != length)
        {
            m_Data = new byte[length];
        }
        if (m_Data.Length == 0)
        {
            return true;
        }
        // Same partial-read loop as the sync version, with each read cancellable through the
        // token.
        int received = await inputStream.ReadAsync(m_Data, 0, m_Data.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        while (received != GetLength())
        {
            int read = await inputStream.ReadAsync(m_Data, received, GetLength() - received, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (read == 0)
            {
                return false;
            }
            received += read;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteData(Stream stream)
    {
        // Writes only the payload, with no marker, length or header.
        stream.Write(m_Data, 0, m_Data.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task WriteDataAsync(Stream outputStream)
    {
        await outputStream.WriteAsync(m_Data, 0, m_Data.Length).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SaveToStream(Stream outputStream, bool saveHeader)
    {
        if (saveHeader)
        {
            Header.SaveToStream(outputStream);
        }
        // Marker and length go before the payload, which is the layout LoadFromStream expects.
        outputStream.Write(m_Marker, 0, m_Marker.Length);
        outputStream.Write(m_Length, 0, m_Length.Length);
        outputStream.Write(m_Data, 0, m_Data.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task SaveToStreamAsync(Stream outputStream, bool saveHeader)
    {
        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        // The 20-second token covers the header write and all three field writes.
        await SaveToStreamAsync(outputStream, saveHeader, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task SaveToStreamAsync(Stream outputStream, bool saveHeader, CancellationToken cancellationToken)
    {
        if (saveHeader)
        {
            await Header.SaveToStreamAsync(outputStream, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        await outputStream.WriteAsync(m_Marker, 0, m_Marker.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await outputStream.WriteAsync(m_Length, 0, m_Length.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await outputStream.WriteAsync(m_Data, 0, m_Data.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString()
    {
        string text = Header.ToString();
        // Any marker other than Normal takes the first text. The decoded length is then added
        // after a fixed label.
        if (GetMarker() != ExtraInfo.Normal)
        {
            text += RegExceptionCollection.CustomizeModel(1086);
        }
        else
        {
            text += RegExceptionCollection.CustomizeModel(1064);
        }
        text = text + RegExceptionCollection.CustomizeModel(1106) + GetLength();
        return text;
    }
}
