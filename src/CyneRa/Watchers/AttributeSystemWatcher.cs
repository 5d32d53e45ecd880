/*
 * Declares the constants, fields and construction of a single shared watcher that searches the
 * local network over UDP and raises ServerFound when a service replies. The private constructor
 * prepares the fixed request bytes, a receive buffer and empty server fields. Everything else is
 * filled in by the search and by the callers of the event.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using PelleRio.Net.Dictionaries;
using CyneRa.PelleRio;
using CyneRa.Identifiers;

namespace CyneRa.Watchers
{
    internal sealed partial class AttributeSystemWatcher : IDisposable
    {
        /// <summary>
        /// Destination port of every request, whether sent to loopback or broadcast.
        /// </summary>
        internal const int Port = 23232;
        private const int RetryDelay = 3000;
        private const string ServerTag = "AWN-NETMAN";
        private const string RequestTag = "AWN-REQUEST";
        /// <summary>
        /// Poll wait per socket in milliseconds. It is multiplied by 1000 because Socket.Poll takes
        /// microseconds.
        /// </summary>
        private const int PollTimeout = 100;
        private static readonly object m_SyncRoot;

        /// <summary>
        /// Single shared instance, created lazily by GetInstance under the m_SyncRoot lock.
        /// </summary>
        private static AttributeSystemWatcher m_Instance;
        private readonly AwnDebug m_Debug;
        private readonly List<IPAddress> m_LocalAddresses;
        private readonly byte[] m_ReceiveBuffer;
        private readonly byte[] m_RequestBytes;
        private readonly List<Socket> m_Sockets;
        private IPAddress m_ServerAddress;
        /// <summary>
        /// Text of the last received reply, which SetFound parses for the name and address.
        /// </summary>
        private string m_Response;
        private bool m_Disposed;
        /// <summary>
        /// Volatile so the search thread's unlocked read in ReceiveResponses sees a stop request.
        /// </summary>
        private volatile bool m_Running;
        private bool m_Found;
        /// <summary>
        /// Sender of the last received reply. ReceiveFrom overwrites it on every receive.
        /// </summary>
        private EndPoint m_RemoteEndPoint;
        private string m_ServerName;
        /// <summary>
        /// The latest search thread; an older one still running leaves the sockets and the flag
        /// to it.
        /// </summary>
        private volatile Thread m_SearchThread;

        /// <summary>
        /// Size of the buffer a reply is received into.
        /// </summary>
        private const int ReceiveBufferSize = 1024;

        private AttributeSystemWatcher(AwnDebug debug)
        {
            m_Debug = debug;
            m_LocalAddresses = new List<IPAddress>();
            m_ReceiveBuffer = new byte[ReceiveBufferSize];
            // The request is the ASCII bytes of RequestTag, sent unchanged every round.
            m_RequestBytes = System.Text.Encoding.ASCII.GetBytes(RequestTag);
            m_Sockets = new List<Socket>();
            m_ServerAddress = IPAddress.None;
            m_ServerName = string.Empty;
            // ReceiveFrom needs a non-null endpoint of the socket's address family to fill in, so
            // an IPv4 any-address endpoint is used.
            m_RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        }

        private StubValDic m_ServerFound;
        public event StubValDic ServerFound
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Adds without a lock: Combine is retried until no other thread changed the field
                // between the read and the swap.
                var thisOne = m_ServerFound;
                while (true)
                {
                    var prior = thisOne;
                    var newOne = (StubValDic)Delegate.Combine(prior, value);
                    thisOne = Interlocked.CompareExchange(ref m_ServerFound, newOne, prior);
                    if (thisOne == prior) break;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Same retry scheme as add. Removing a handler that is not subscribed leaves the
                // field unchanged.
                var thisOne = m_ServerFound;
                while (true)
                {
                    var prior = thisOne;
                    var newOne = (StubValDic)Delegate.Remove(prior, value);
                    thisOne = Interlocked.CompareExchange(ref m_ServerFound, newOne, prior);
                    if (thisOne == prior) break;
                }
            }
        }
    }
}
