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
        /// Upper bound on payload bytes held per record; a chunk of exactly this size is marked N,
        /// any shorter one E.
        /// </summary>
        private const int _Merchant = 4006;

        private readonly byte[] _Code;

        private readonly byte[] m_Token;

        private byte[] m_Status;
        private byte[] Data
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_Status;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Longer input is truncated to the first 4006 bytes rather than rejected.
                int newSize = (value.Length > _Merchant) ? _Merchant : value.Length;
                m_Status = new byte[newSize];
                Array.Copy(value, m_Status, newSize);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushMerchant(int number)
        {
            try
            {
                // Stores the count in the length code; a rejected value is traced and the code is
                // left as it was.
                WrapperTokenAuth.WriteInt(number, _Code);
            }
            catch (AwnIllegalNumberException exception)
            {
                Trace.WriteLine(FilterToken.ExcludeToken(0) + exception.Message);
                Trace.Write(exception.StackTrace);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int AwakeMerchant()
        {
            try
            {
                // Returns -1 when decoding fails, which makes LoadFromStream reject the record.
                return WrapperTokenAuth.ReadInt(_Code);
            }
            catch (Exception exception) when (exception is AwnIllegalNumberException || exception is FormatException || exception is OverflowException)
            {
                Trace.WriteLine(FilterToken.ExcludeToken(70) + exception.Message);
                Trace.Write(exception.StackTrace);
                return -1;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupMerchant(AccessibleObjectType type)
        {
            WrapperTokenAuth.WriteChar((char)type, m_Token);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AccessibleObjectType RegisterMerchant()
        {
            int numAccounts = WrapperTokenAuth.ReadChar(m_Token);
            return (AccessibleObjectType)numAccounts;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override object Clone()
        {
            return new MapperProxyStructBuilder(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartMerchant(Stream dataStream)
        {
            // Only the bytes left after the current position count, so the stream must support
            // Length and Position.
            long remaining = dataStream.Length - dataStream.Position;
            int numberBytes = (remaining >= _Merchant) ? _Merchant : (int)remaining;
            byte[] status = new byte[numberBytes];
            // Zero remaining bytes still succeeds and yields an empty payload marked E with length
            // code 0.
            if (numberBytes > 0 && dataStream.Read(status, 0, numberBytes) != numberBytes)
            {
                return false;
            }
            m_Status = status;
            // A full chunk means more data may follow; for example, 10000 bytes split as 4006,
            // 4006, 1988, and only the last gets E.
            SetupMerchant((numberBytes == _Merchant) ? AccessibleObjectType.N : AccessibleObjectType.E);
            PushMerchant(numberBytes);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool LoadFromStream(Stream dataStream, bool isWithExtension)
        {
            // Field order must match SaveToStream: optional header, type marker, length code, then
            // payload.
            if (isWithExtension && !Header.LoadFromStream(dataStream))
            {
                return false;
            }
            if (dataStream.Read(m_Token, 0, m_Token.Length) != m_Token.Length)
            {
                return false;
            }
            if (dataStream.Read(_Code, 0, _Code.Length) != _Code.Length)
            {
                return false;
            }
            if (AwakeMerchant() < 0)
            {
                return false;
            }
            // The payload buffer is reused only when it already has the decoded length.
            if (m_Status == null || m_Status.Length != AwakeMerchant())
            {
                m_Status = new byte[AwakeMerchant()];
            }
            if (m_Status.Length == 0)
            {
                return true;
            }
            // Stream.Read may return fewer bytes than asked, so reading continues until the length
            // code is reached.
            int numberBytes = dataStream.Read(m_Status, 0, m_Status.Length);
            while (numberBytes != AwakeMerchant())
            {
                int read = dataStream.Read(m_Status, numberBytes, AwakeMerchant() - numberBytes);
                // End of stream before the full payload arrives makes the load fail.
                if (read == 0)
                {
                    return false;
                }
                numberBytes += read;
            }
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMerchant(Stream dataStream)
        {
            // Writes the payload alone, with no header, marker or length code.
            dataStream.Write(m_Status, 0, m_Status.Length);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SaveToStream(Stream dataStream, bool isWithExtension)
        {
            if (isWithExtension)
            {
                Header.SaveToStream(dataStream);
            }
            dataStream.Write(m_Token, 0, m_Token.Length);
            dataStream.Write(_Code, 0, _Code.Length);
            // Assumes the payload is set; a record never filled or loaded has no payload buffer.
            dataStream.Write(m_Status, 0, m_Status.Length);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string _str = Header.ToString();
            // The text shows one label for a full chunk (N) and another for every other marker,
            // followed by the length code.
            _str += (RegisterMerchant() == AccessibleObjectType.N) ? FilterToken.ExcludeToken(140) : FilterToken.ExcludeToken(162);
            _str += FilterToken.ExcludeToken(0xb6);
            _str += AwakeMerchant();
            return _str;
        }

        internal static bool StopStrategy()
        {
            return true;
        }

        internal static bool ViewStrategy()
        {
            return false;
        }
    }
}
