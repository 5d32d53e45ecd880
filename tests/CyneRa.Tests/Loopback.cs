using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;

namespace CyneRa.Tests
{
    /// <summary>
    /// A real TCP connection on 127.0.0.1: the library's end and the network manager's end.
    /// </summary>
    internal sealed class Loopback : IDisposable
    {
        private readonly TcpClient m_Client = new TcpClient();
        private readonly Socket m_Peer;

        internal Loopback()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            m_Client.Connect((IPEndPoint)listener.LocalEndpoint);
            m_Peer = listener.AcceptSocket();
            listener.Stop();
            Library = m_Client.GetStream();
            Peer = new NetworkStream(m_Peer, true) { ReadTimeout = 5000 };
        }

        internal NetworkStream Library { get; }

        internal NetworkStream Peer { get; }

        /// <summary>
        /// Writes a record from the manager's end in one piece.
        /// </summary>
        internal void Write(IAwnObject record)
        {
            var buffer = new MemoryStream();
            record.SaveToStream(buffer, true);
            Peer.Write(buffer.ToArray());
        }

        /// <summary>
        /// Reads a record of a known size that the library wrote.
        /// </summary>
        internal T Read<T>(T record, int length) where T : AwnObject
        {
            var buffer = new byte[length];
            Peer.ReadExactly(buffer);
            record.Header = new AwnHeader();
            record.LoadFromStream(new MemoryStream(buffer), true);
            return record;
        }

        internal static AwnSend NewSend(AwnReferenceId reference, AwnOperation operation, params byte[] data)
        {
            var send = new AwnSend { Operation = operation, Data = new AwnMemory(new MemoryStream(data)) };
            send.Reference.Id = reference;
            return send;
        }

        public void Dispose()
        {
            Peer.Dispose();
            m_Client.Dispose();
        }
    }
}
