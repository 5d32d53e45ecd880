/*
 * Finds a server on the local network over UDP. It sends a datagram to port 23232, once to
 * loopback and once from each up IPv4 address, then polls those sockets for a reply that starts
 * with a fixed prefix. GetInstance hands out one shared instance. Start sets the running flag
 * under the object's lock and launches a background thread, which repeats collect, send and
 * receive every three seconds until a reply is accepted or Stop, Reset or Dispose clears the flag.
 * An accepted reply is parsed into a server name and address under the same lock; the thread then
 * closes its sockets and raises ServerFound.
 */
namespace PelleRio.Net.Schemes
{
    using PelleRio.Net.Resolver;
    using CyneRa.PelleRio;
    using CyneRa.Authentication;
    using CyneRa.Mocks;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    internal sealed partial class Instance : IDisposable
    {
        /// <summary>
        /// Destination port for both broadcast and loopback requests. The local sockets bind to
        /// port 0, so replies come back to a port the OS picks.
        /// </summary>
        internal const int Port = 23232;
        /// <summary>
        /// Milliseconds slept after a round with no accepted reply. With the 0.1 s poll per socket,
        /// a round over three sockets takes about 3.3 s.
        /// </summary>
        private const int RetryDelay = 3000;
        private const string ServerTag = "AWN-NETMAN";
        private const string RequestTag = "AWN-REQUEST";
        private const int PollTimeout = 100;
        /// <summary>
        /// Created in the static constructor, so it exists before the first GetInstance call.
        /// </summary>
        private static readonly object m_SyncRoot;
        private static Instance m_Instance;
        private readonly AwnDebug m_Debug;
        /// <summary>
        /// Rebuilt at the start of every round by CollectAddresses and read only by the search
        /// thread.
        /// </summary>
        private readonly List<IPAddress> m_LocalAddresses;
        private readonly byte[] m_ReceiveBuffer;
        private readonly byte[] m_RequestBytes;
        /// <summary>
        /// Sockets from the latest round, kept open to receive replies. They are guarded by a lock
        /// on this list, not on the instance.
        /// </summary>
        private readonly List<Socket> m_Sockets;
        private IPAddress m_ServerAddress;
        /// <summary>
        /// The last datagram as ASCII. ReceiveResponses stores it before calling SetFound, which
        /// parses it.
        /// </summary>
        private string m_Response;
        private bool m_Disposed;
        /// <summary>
        /// Volatile, because SetRunning and ReceiveResponses read it outside any lock.
        /// </summary>
        private volatile bool m_Running;
        private bool m_Found;
        /// <summary>
        /// Filled by ReceiveFrom with the sender of the last datagram; SetFound casts it to
        /// IPEndPoint.
        /// </summary>
        private EndPoint m_RemoteEndPoint;
        private string m_ServerName;
        // The latest search thread; an older one still running leaves the sockets and the flag to it.
        private volatile Thread m_SearchThread;
        /// <summary>
        /// Raised on the search thread, not on the thread that called Start.
        /// </summary>
        public event Customer ServerFound;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsRunning()
        {
            lock (this)
            {
                return this.m_Running;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRunning(bool value)
        {
            // Cheap exit without the lock. The check is repeated inside the lock, so two racing
            // Start calls launch only one thread.
            if (this.m_Running == value)
            {
                return;
            }
            lock (this)
            {
                if (this.m_Running == value)
                {
                    return;
                }
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(296) + value, true);
                // Clearing the flag does not stop the thread at once. The loop only sees it at its
                // next check, which can be after a 3 s sleep.
                this.m_Running = value;
                if (value)
                {
                    // Runs inside the lock, so the found flag is cleared and the new thread
                    // registered before other locked readers continue.
                    this.StartSearch();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPAddress GetServerAddress()
        {
            lock (this)
            {
                return this.m_ServerAddress;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFound()
        {
            lock (this)
            {
                return this.m_Found;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetServerName()
        {
            lock (this)
            {
                return this.m_ServerName;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            // Unlike Dispose, this leaves finalization on. The finalizer's Dispose(false) then
            // does nothing, because m_Disposed is already set.
            Dispose(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Instance GetInstance(AwnDebug debug)
        {
            // Double-checked creation. The debug argument counts only on the first call; later
            // calls get the existing instance whatever they pass.
            if (Instance.m_Instance == null)
            {
                lock (Instance.m_SyncRoot)
                {
                    if (Instance.m_Instance == null)
                    {
                        Instance.m_Instance = new Instance(debug);
                    }
                }
            }
            return Instance.m_Instance;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            // Stop only clears the flag. A search thread still inside a round finishes it after
            // the fields below are reset.
            this.Stop();
            lock (this)
            {
                this.m_Found = false;
                this.m_ServerName = string.Empty;
                this.m_ServerAddress = IPAddress.None;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            this.SetRunning(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            this.SetRunning(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseSockets()
        {
            // Locked, since Dispose may run while a search uses the list.
            lock (this.m_Sockets)
            {
                foreach (Socket current in this.m_Sockets)
                {
                    current.Close();
                }
                this.m_Sockets.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose or Close calls no-ops.
            if (!this.m_Disposed)
            {
                this.m_Disposed = true;
                if (disposing)
                {
                    this.SetRunning(false);
                    // If ReceiveResponses holds the list lock, this waits until its polls finish.
                    this.CloseSockets();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectAddresses()
        {
            // Cleared first, so an exception midway leaves only the addresses gathered before it.
            // The count is logged either way.
            this.m_LocalAddresses.Clear();
            try
            {
                NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < allNetworkInterfaces.Length; i++)
                {
                    NetworkInterface networkInterface = allNetworkInterfaces[i];
                    if (OperationalStatus.Up == networkInterface.OperationalStatus && networkInterface.Supports(NetworkInterfaceComponent.IPv4) && networkInterface.GetIPProperties().GetIPv4Properties() != null)
                    {
                        foreach (UnicastIPAddressInformation unicastIPAddressInformation in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastIPAddressInformation.Address.AddressFamily != AddressFamily.InterNetwork)
                            {
                                continue;
                            }
                            this.m_LocalAddresses.Add(unicastIPAddressInformation.Address);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(344) + ex);
            }
            this.m_Debug.WriteLine(FilterToken.ExcludeToken(396) + this.m_LocalAddresses.Count.ToString());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnServerFound()
        {
            // Runs on the search thread after SetFound has finished, so the name and address are
            // read without the lock.
            this.ServerFound?.Invoke(this, new MapCandidateMock(this.m_ServerName, this.m_ServerAddress));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReceiveResponses()
        {
            // The list lock is held for the whole pass, so CloseSockets from another thread waits
            // up to 0.1 s per socket.
            lock (this.m_Sockets)
            foreach (Socket current in this.m_Sockets)
            {
                try
                {
                    // 100000 microseconds, that is 0.1 s; a socket with no pending data is
                    // skipped.
                    if (current.Poll(100000, SelectMode.SelectRead))
                    {
                        // Reads at most one datagram per socket per round. Anything else queued is
                        // lost when the next round closes the socket.
                        int count = current.ReceiveFrom(this.m_ReceiveBuffer, ref this.m_RemoteEndPoint);
                        if (count > 0)
                        {
                            this.m_Response = Encoding.ASCII.GetString(this.m_ReceiveBuffer, 0, count);
                            this.m_Debug.WriteLine(this.m_RemoteEndPoint?.ToString() + FilterToken.ExcludeToken(436) + this.m_Response, true);
                            // A matching reply that arrives after Stop is logged but not accepted.
                            if (this.m_Response.StartsWith(FilterToken.ExcludeToken(442)) && this.m_Running)
                            {
                                this.SetFound(true);
                                // Stops at the first accepted reply; the remaining sockets are not
                                // polled.
                                return true;
                            }
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // An error on one socket is logged and the pass moves on to the next one. This
                    // includes a FormatException from SetFound's address parse.
                    this.m_Debug.WriteLine(string.Format(FilterToken.ExcludeToken(466), current.LocalEndPoint, ex.ErrorCode, ex.Message));
                }
                catch (Exception ex2)
                {
                    this.m_Debug.WriteLine(FilterToken.ExcludeToken(564) + ex2);
                }
            }
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchLoop()
        {
            try
            {
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(624), true);
                // Exits when the flag is cleared, or when a newer search thread has replaced this
                // one.
                while (this.IsRunning() && this.m_SearchThread == Thread.CurrentThread)
                {
                    try
                    {
                        this.CollectAddresses();
                        this.SendRequests();
                        if (this.ReceiveResponses())
                        {
                            // Leaving on success skips the retry delay.
                            break;
                        }
                        Thread.Sleep(RetryDelay);
                    }
                    catch (Exception ex)
                    {
                        // The round is logged and the next one starts at once, without the delay.
                        this.m_Debug.WriteLine(FilterToken.ExcludeToken(664) + ex, true);
                    }
                }
                // A newer search thread joins this one before sending, so these sockets are never
                // its own.
                this.CloseSockets();
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(718), true);
                // The event is raised even when the loop ended through Stop, as long as a reply
                // had been accepted first.
                if (this.IsFound())
                {
                    this.OnServerFound();
                }
                lock (this)
                {
                    // Only the current thread clears the flag, so an older thread finishing late
                    // cannot stop a newer search. After a found exit this lets the next Start
                    // launch a new search.
                    if (this.m_SearchThread == Thread.CurrentThread)
                        this.m_Running = false;
                }
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(776), true);
            }
            catch (Exception ex2)
            {
                this.m_Debug.WriteLine(FilterToken.ExcludeToken(834) + ex2, true);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequests()
        {
            // The previous round's sockets, and any unread replies on them, are discarded before
            // new requests go out.
            this.CloseSockets();
            // Null sends to loopback from any local address. With no collected addresses, this is
            // the only request.
            this.SendRequest(null);
            if (this.m_LocalAddresses.Count > 0)
            {
                foreach (IPAddress current in this.m_LocalAddresses)
                {
                    this.SendRequest(current);
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequest(IPAddress address)
        {
            Socket socket = null;
            try
            {
                // Each request gets its own socket, which stays open to receive the reply for that
                // address.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Broadcast, Port);
                IPEndPoint localEP;
                if (address == null)
                {
                    this.m_Debug.WriteLine(FilterToken.ExcludeToken(1032), true);
                    remoteEP = new IPEndPoint(IPAddress.Loopback, Port);
                    localEP = new IPEndPoint(IPAddress.Any, 0);
                }
                else
                {
                    // Bound to the interface address with port 0, so a reply reaches the socket
                    // for that address.
                    localEP = new IPEndPoint(address, 0);
                    if (IPAddress.IsLoopback(address))
                    {
                        remoteEP = new IPEndPoint(IPAddress.Loopback, Port);
                        this.m_Debug.WriteLine(FilterToken.ExcludeToken(904) + address, true);
                    }
                    else
                    {
                        this.m_Debug.WriteLine(FilterToken.ExcludeToken(966) + address, true);
                    }
                }
                socket.Bind(localEP);
                socket.SendTo(this.m_RequestBytes, remoteEP);
                // Only sockets that both bound and sent are kept for receiving.
                lock (this.m_Sockets)
                    this.m_Sockets.Add(socket);
            }
            catch (Exception ex)
            {
                // A failed socket is closed and not kept; the other addresses are still tried.
                socket?.Close();
                this.m_Debug.WriteLine(ex.ToString());
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFound(bool value)
        {
            // Same double check as SetRunning.
            if (value == this.m_Found)
            {
                return;
            }
            lock (this)
            {
                if (value == this.m_Found)
                {
                    return;
                }
                if (value)
                {
                    // The sender's address is the default server address.
                    this.m_ServerAddress = ((IPEndPoint)this.m_RemoteEndPoint).Address;
                    // The name is the text starting 3 characters after the last marker. If the
                    // marker is absent, LastIndexOf returns -1 and the name is the response minus
                    // its first two characters.
                    this.m_ServerName = this.m_Response.Substring(this.m_Response.LastIndexOf(FilterToken.ExcludeToken(1118), StringComparison.Ordinal) + 3);
                    // Cuts the name at the first occurrence of a second marker.
                    if (this.m_ServerName.IndexOf(FilterToken.ExcludeToken(436), StringComparison.Ordinal) > -1)
                    {
                        this.m_ServerName = this.m_ServerName.Substring(0, this.m_ServerName.IndexOf(FilterToken.ExcludeToken(436), StringComparison.Ordinal));
                    }
                    if (this.m_Response.IndexOf(FilterToken.ExcludeToken(1128), StringComparison.Ordinal) > -1)
                    {
                        // If the response has an address marker, the text 3 characters after it
                        // replaces the sender's address. IPAddress.Parse throws on text that is
                        // not an address, and ReceiveResponses logs the exception.
                        string address = this.m_Response.Substring(this.m_Response.IndexOf(FilterToken.ExcludeToken(1128), StringComparison.Ordinal) + 3);
                        this.m_ServerAddress = IPAddress.Parse(address);
                        this.m_Debug.WriteLine(FilterToken.ExcludeToken(1138) + address, true);
                    }
                    this.m_Debug.WriteLine(FilterToken.ExcludeToken(1172), true);
                }
                else
                {
                    this.m_ServerAddress = IPAddress.None;
                    this.m_ServerName = string.Empty;
                }
                // Set last, so a reply whose address does not parse does not count as found.
                this.m_Found = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSearch()
        {
            // Set without taking the lock again, because the only caller holds it.
            this.m_Found = false;
            // A search restarted while the previous thread still winds down waits for it.
            Thread previous = this.m_SearchThread;
            // The new thread joins the previous one first, so the loop body never runs on two
            // threads at once. The older loop exits because m_SearchThread no longer names it.
            Thread thread = new Thread(() => { previous?.Join(); this.SearchLoop(); });
            this.m_SearchThread = thread;
            thread.Name = FilterToken.ExcludeToken(1204);
            // A background thread does not keep the process alive.
            thread.IsBackground = true;
            this.m_Debug.WriteLine(FilterToken.ExcludeToken(1244), true);
            thread.Start();
            this.m_Debug.WriteLine(FilterToken.ExcludeToken(1302), true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Instance()
        {
            // With false, neither the flag nor the sockets are touched.
            this.Dispose(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Instance()
        {
            if (FilterToken.DisableToken(Convert.ToBase64String(typeof(Instance).Assembly.GetName().GetPublicKeyToken()), "HC") != "FFIVR232Fa7B70DlE5TuKkiRc+TmGP8shypz8W1JOqc=")
            {
                while (true)
                {
                    FilterToken.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
            BroadcasterToken.SLV0fFIsptsZtjvFft17();
            Instance.m_SyncRoot = new object();
        }
        internal static bool FindStrategy()
        {
            return true;
        }
        internal static bool CloneStrategy()
        {
            return false;
        }
    }
}
