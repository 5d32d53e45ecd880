/*
 * Holds one record made of a marker character, an encoded length and at most 4006 payload bytes,
 * with an optional Header written before them. ReadData cuts the next chunk from a raw stream and
 * sets the marker to N for a full chunk or E for a shorter final one. LoadFromStream and
 * SaveToStream move the record in one fixed order: header, marker, length, then payload.
 * WrapperTokenAuth encodes the marker and length into their byte arrays, so each array's size
 * decides how many bytes those fields take in the stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.Authentication;

namespace PelleRio.Net.Structs
{
    sealed internal partial class MapperProxyStructBuilder : AwnObject
    {
        /// <summary>
        /// Caps each record's payload. With 10000 bytes left in a stream, ReadData keeps 4006 and
        /// marks the record N; with 100 left, it keeps 100 and marks it E.
        /// </summary>
        private const int MaxDataLength = 4006;

        /// <summary>
        /// The length in encoded form, written by SetLength and decoded by GetLength.
        /// LoadFromStream reads exactly this array's size from the stream.
        /// </summary>
        private readonly byte[] m_Length;

        private readonly byte[] m_Marker;

        private byte[] m_Data;
        private byte[] Data
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_Data;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Truncates instead of rejecting: a 5000-byte value keeps its first 4006 bytes.
                // Copying means later changes to the caller's array do not reach m_Data. The
                // setter leaves m_Length and m_Marker unchanged.
                int newSize = (value.Length > MaxDataLength) ? MaxDataLength : value.Length;
                m_Data = new byte[newSize];
                Array.Copy(value, m_Data, newSize);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLength(int length)
        {
            try
            {
                WrapperTokenAuth.WriteInt(length, m_Length);
            }
            catch (AwnIllegalNumberException exception)
            {
                // The exception is traced and swallowed, so the caller gets no sign that the
                // length was not stored.
                Trace.WriteLine(FilterToken.ExcludeToken(0) + exception.Message);
                Trace.Write(exception.StackTrace);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetLength()
        {
            try
            {
                // Returns -1 when decoding fails, which makes LoadFromStream reject the record.
                return WrapperTokenAuth.ReadInt(m_Length);
            }
            catch (Exception exception) when (exception is AwnIllegalNumberException || exception is FormatException || exception is OverflowException)
            {
                Trace.WriteLine(FilterToken.ExcludeToken(70) + exception.Message);
                Trace.Write(exception.StackTrace);
                return -1;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMarker(AccessibleObjectType value)
        {
            // The enum value is narrowed to a char, so it reads back through GetMarker only if it
            // fits in 16 bits.
            WrapperTokenAuth.WriteChar((char)value, m_Marker);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AccessibleObjectType GetMarker()
        {
            return (AccessibleObjectType)WrapperTokenAuth.ReadChar(m_Marker);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override object Clone()
        {
            return new MapperProxyStructBuilder(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReadData(Stream dataStream)
        {
            // Needs a stream that supports Length and Position. With 0 bytes left, the record is
            // empty, marked E, has length 0 and still returns true.
            long remaining = dataStream.Length - dataStream.Position;
            int numberBytes = (remaining >= MaxDataLength) ? MaxDataLength : (int)remaining;
            byte[] data = new byte[numberBytes];
            // Makes a single Read call; on a short read it returns false and leaves data, marker
            // and length untouched.
            if (numberBytes > 0 && dataStream.Read(data, 0, numberBytes) != numberBytes)
            {
                return false;
            }
            m_Data = data;
            SetMarker((numberBytes == MaxDataLength) ? AccessibleObjectType.N : AccessibleObjectType.E);
            SetLength(numberBytes);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool LoadFromStream(Stream dataStream, bool loadHeader)
        {
            if (loadHeader && !Header.LoadFromStream(dataStream))
            {
                return false;
            }
            // The fields must be read in the order SaveToStream writes them; a short read of
            // either fixed-size field fails the load.
            if (dataStream.Read(m_Marker, 0, m_Marker.Length) != m_Marker.Length)
            {
                return false;
            }
            if (dataStream.Read(m_Length, 0, m_Length.Length) != m_Length.Length)
            {
                return false;
            }
            if (GetLength() < 0)
            {
                return false;
            }
            // Reuses the existing buffer when its size already matches the decoded length.
            if (m_Data == null || m_Data.Length != GetLength())
            {
                m_Data = new byte[GetLength()];
            }
            if (m_Data.Length == 0)
            {
                return true;
            }
            int numberBytes = dataStream.Read(m_Data, 0, m_Data.Length);
            // Keeps reading because Read may return fewer bytes than asked. A read of 0 means the
            // stream ended early, and m_Data is left partly overwritten.
            while (numberBytes != GetLength())
            {
                int read = dataStream.Read(m_Data, numberBytes, GetLength() - numberBytes);
                if (read == 0)
                {
                    return false;
                }
                numberBytes += read;
            }
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteData(Stream dataStream)
        {
            // Writes only the payload, with no marker or length, as the raw counterpart of
            // ReadData.
            dataStream.Write(m_Data, 0, m_Data.Length);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SaveToStream(Stream dataStream, bool saveHeader)
        {
            if (saveHeader)
            {
                Header.SaveToStream(dataStream);
            }
            dataStream.Write(m_Marker, 0, m_Marker.Length);
            dataStream.Write(m_Length, 0, m_Length.Length);
            dataStream.Write(m_Data, 0, m_Data.Length);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string text = Header.ToString();
            // Picks one fixed text for marker N and another for any other marker; the appended
            // length is -1 when decoding fails.
            text += (GetMarker() == AccessibleObjectType.N) ? FilterToken.ExcludeToken(140) : FilterToken.ExcludeToken(162);
            text += FilterToken.ExcludeToken(0xb6);
            text += GetLength();
            return text;
        }

        internal static bool StopStrategy()
        {
            // Returns a constant and has no other effect.
            return true;
        }

        internal static bool ViewStrategy()
        {
            return false;
        }
    }
}
