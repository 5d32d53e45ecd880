/*
 * Finds a server on the local network by UDP discovery and keeps the result in one shared instance
 * obtained through GetInstance. Start sets the running flag, which launches a background thread
 * that repeats rounds until a reply matches, Stop is called or a newer search replaces it. Each
 * round rebuilds the list of local IPv4 addresses and sends the request over loopback and from
 * each address (or from any address when none is found). It then polls every socket for a reply,
 * and the first accepted reply fills in the server name and address. The thread then closes its
 * sockets and raises ServerFound. The fields running, found, serverAddress and serverName are
 * guarded by lock(this), and the socket list by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using CyneRa.PelleRio;
using CyneRa.Collections;
using PelleRio.Net.Writers;
using PelleRio.Net.Mocks;
using System.Runtime.CompilerServices;

namespace PelleRio.Net.Identifiers
{
    internal sealed partial class ObjectValueID : IDisposable
    {
        #region Fields
        /// <summary>
        /// Every request goes to this UDP port, whether it is broadcast or sent over loopback.
        /// </summary>
        internal const int Port = 23232;
        /// <summary>
        /// Milliseconds to sleep after a round that got no accepted reply, so an unanswered search
        /// repeats about every three seconds plus the polling time.
        /// </summary>
        private const int RetryDelay = 3000;
        private const string ServerTag = "AWN-NETMAN";
        private const string RequestTag = "AWN-REQUEST";
        /// <summary>
        /// Milliseconds each socket is polled per round, multiplied by 1000 because Socket.Poll
        /// takes microseconds; with four sockets a round can wait up to 400 ms.
        /// </summary>
        private const int PollTimeout = 100;
        /// <summary>
        /// Guards creation of the single instance; it is assigned in the static constructor before
        /// GetInstance can run.
        /// </summary>
        private static readonly object syncRoot;
        private static ObjectValueID instance;
        private readonly AwnDebug debug;
        private readonly List<IPAddress> localAddresses;
        private readonly byte[] receiveBuffer;
        private readonly byte[] requestBytes;
        private readonly List<Socket> sockets;
        private IPAddress serverAddress;
        /// <summary>
        /// Holds the last text received, which ReceiveResponses stores and SetFound then parses.
        /// </summary>
        private string response;
        private bool disposed;
        private volatile bool running;
        private bool found;
        /// <summary>
        /// ReceiveFrom fills this with the sender; SetFound casts it to IPEndPoint to get the
        /// default server address.
        /// </summary>
        private EndPoint remoteEndPoint;
        private string serverName;
        // The latest search thread; an older one still running leaves the sockets and the flag to it.
        private volatile Thread searchThread;
        public event InstanceSystemMock ServerFound;
        #endregion

        #region Properties
        private bool IsRunning
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                    lock (this)
                    {
                        return running;
                    }
                }
        }

        /// <summary>
        /// Double-checked, so a repeated Start or Stop does nothing. Only a change to true starts a
        /// thread. Setting false lets the loop end at its next check, which can come after the
        /// current polls and the three-second sleep.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRunning(bool value)
        {
            #region Logic
            if (running != value)
                lock (this)
                {
                    if (running != value)
                    {
                        debug.WriteLine(RegExceptionCollection.CustomizeModel(1220) + value.ToString(), true);
                        running = value;
                        if (value)
                            StartSearch();
                    }
                }
            #endregion
        }

        public IPAddress ServerAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                    lock (this)
                    {
                        return serverAddress;
                    }
                }
        }

        public bool IsFound
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                    lock (this)
                    {
                        return found;
                    }
                }
        }

        public string ServerName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                    lock (this)
                    {
                        return serverName;
                    }
                }
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            #region Logic
            Dispose(true);
            GC.SuppressFinalize(this);
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~ObjectValueID() { Dispose(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() { Dispose(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ObjectValueID GetInstance(AwnDebug debug)
        {
            #region Logic
            // Double-checked under syncRoot, so only the first call's debug argument is used and
            // later arguments are ignored.
            if (instance == null)
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new ObjectValueID(debug);
                }
            return instance;
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            #region Logic
            // Stop only clears the flag, so this returns before the search thread has ended; the
            // result is reset to an empty name and IPAddress.None.
            Stop();
            lock (this)
            {
                serverName = string.Empty;
                serverAddress = IPAddress.None;
                found = false;
            }
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { SetRunning(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop() { SetRunning(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseSockets()
        {
            #region Logic
            // Locked, since Dispose may run while a search uses the list.
            lock (sockets)
            {
                foreach (Socket socket in sockets)
                    socket?.Close();
                sockets.Clear();
            }
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool disposing)
        {
            #region Logic
            // The flag makes repeated calls no-ops; the finalizer path only sets it and leaves the
            // flag and sockets alone.
            if (disposed)
                return;
            disposed = true;
            if (!disposing)
                return;
            SetRunning(false);
            CloseSockets();
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectAddresses()
        {
            // Rebuilt every round, so interfaces that come up or change address between rounds are
            // used. Only IPv4 addresses of interfaces not reported as Down are kept, and an
            // exception keeps whatever was gathered before it.
            localAddresses.Clear();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (OperationalStatus.Down != networkInterface.OperationalStatus)
                    {
                        foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            debug.WriteLine(RegExceptionCollection.CustomizeModel(82) + address.Address);
                            localAddresses.Add(address.Address);
                        }
                    }
                }
            }
            catch (Exception ex) { debug.WriteLine(RegExceptionCollection.CustomizeModel(134) + ex.Message, true); }
            debug.WriteLine(RegExceptionCollection.CustomizeModel(186) + localAddresses.Count.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnServerFound() { ServerFound?.Invoke(this, new RuleRoleWriter(serverName, serverAddress)); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReceiveResponses()
        {
            #region Logic
            // The socket lock is held for the whole pass, so CloseSockets from another thread can
            // wait up to one poll per socket. At most one datagram is read per socket per round,
            // and a failing socket is logged and skipped. The first accepted reply returns true,
            // leaving later sockets unpolled.
            lock (sockets)
            foreach (Socket socket in sockets)
                if (socket != null)
                    try
                    {
                        if (socket.Poll(PollTimeout * 1000, SelectMode.SelectRead))
                        {
                            int count = socket.ReceiveFrom(receiveBuffer, ref remoteEndPoint);
                            if (count > 0)
                            {
                                response = Encoding.ASCII.GetString(receiveBuffer, 0, count);
                                debug.WriteLine(remoteEndPoint?.ToString() + RegExceptionCollection.CustomizeModel(236) + response, true);
                                // The running check keeps a reply that arrives after Stop from
                                // counting as found.
                                if (response.StartsWith(RegExceptionCollection.CustomizeModel(1268)) && running)
                                {
                                    SetFound(true);
                                    return true;
                                }
                            }
                        }
                    }
                    catch (SocketException ex) { debug.WriteLine(RegExceptionCollection.CustomizeModel(1292) + socket.LocalEndPoint + RegExceptionCollection.CustomizeModel(1366) + ex.ErrorCode + RegExceptionCollection.CustomizeModel(236) + ex.Message, true); }
                    catch (Exception ex) { debug.WriteLine(RegExceptionCollection.CustomizeModel(1374) + ex, true); }
            return false;
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchLoop()
        {
            #region Logic
            try
            {
                debug.WriteLine(RegExceptionCollection.CustomizeModel(1434), true);
                // A newer StartSearch replaces searchThread, which makes an older loop end at this
                // check.
                while (IsRunning && searchThread == Thread.CurrentThread)
                {
                    try
                    {
                        CollectAddresses();
                        SendRequests();
                        if (ReceiveResponses())
                            break;
                        // Sleep only after a round with no accepted reply; a match breaks out
                        // first.
                        Thread.Sleep(RetryDelay);
                    }
                    catch (Exception ex) { debug.WriteLine(RegExceptionCollection.CustomizeModel(1474) + ex, true); }
                }
                CloseSockets();
                debug.WriteLine(RegExceptionCollection.CustomizeModel(1528), true);
                // ServerFound is raised only when a reply was accepted, not when the search was
                // stopped.
                if (IsFound)
                    OnServerFound();
                // Cleared only by the latest thread, so an older thread ending late cannot switch
                // off a newer search.
                lock (this) { if (searchThread == Thread.CurrentThread) running = false; }
                debug.WriteLine(RegExceptionCollection.CustomizeModel(1586), true);
            }
            catch (Exception ex) { debug.WriteLine(RegExceptionCollection.CustomizeModel(1644) + ex, true); }
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequests()
        {
            #region Logic
            // Closing the previous round's sockets first keeps them from piling up across rounds.
            // The loopback request (null) always goes first, followed by one request per address.
            CloseSockets();
            SendRequest(null);
            if (localAddresses.Count > 0)
                foreach (IPAddress address in localAddresses)
                    SendRequest(address);
            else SendRequest(IPAddress.Any);
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequest(IPAddress address)
        {
            #region Logic
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                IPEndPoint target, local;
                socket.EnableBroadcast = true;
                target = new IPEndPoint(IPAddress.Broadcast, Port);
                if (address == null)
                {
                    debug.WriteLine(RegExceptionCollection.CustomizeModel(1842), true);
                    target = new IPEndPoint(IPAddress.Loopback, Port);
                    local = new IPEndPoint(IPAddress.Any, 0);
                }
                else
                {
                    local = new IPEndPoint(address, 0);
                    if (IPAddress.IsLoopback(address))
                    {
                        target = new IPEndPoint(IPAddress.Loopback, Port);
                        debug.WriteLine(RegExceptionCollection.CustomizeModel(1714) + address, true);
                    }
                    else
                    {
                        debug.WriteLine(RegExceptionCollection.CustomizeModel(1776) + address, true);
                    }
                }
                socket.Bind(local);
                socket.SendTo(requestBytes, target);
                lock (sockets)
                    sockets.Add(socket);
            }
            catch (Exception ex) { socket?.Close(); debug.WriteLine(ex.ToString(), true); }
            #endregion
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFound(bool value)
        {
            #region Logic
            // Double-checked under lock(this). Clearing resets the name and address, while setting
            // parses the stored response.
            if (value == found)
                return;
            lock (this)
            {
                if (value == found)
                    return;
                if (!value)
                {
                    found = value;
                    serverAddress = IPAddress.None;
                    serverName = string.Empty;
                    return;
                }
                serverAddress = ((IPEndPoint)remoteEndPoint).Address;
                // The name starts three characters after the last occurrence of a marker. If that
                // marker is at index 10, the name starts at 13; if it is absent, -1 + 3 gives 2.
                // The name is then cut at the first occurrence of a second marker.
                serverName = response.Substring(response.LastIndexOf(RegExceptionCollection.CustomizeModel(226), StringComparison.Ordinal) + 3);
                if (serverName.IndexOf(RegExceptionCollection.CustomizeModel(236), StringComparison.Ordinal) > -1)
                    serverName = serverName.Substring(0, serverName.IndexOf(RegExceptionCollection.CustomizeModel(236), StringComparison.Ordinal));
                if (response.IndexOf(RegExceptionCollection.CustomizeModel(242), StringComparison.Ordinal) > -1)
                {
                    // When a third marker is present, the text three characters after it replaces
                    // the sender's address. IPAddress.Parse throws on bad text, and that exception
                    // reaches the general catch in ReceiveResponses.
                    int start = response.IndexOf(RegExceptionCollection.CustomizeModel(242), StringComparison.Ordinal) + 3;
                    string address = response.Substring(start);
                    serverAddress = IPAddress.Parse(address);
                    debug.WriteLine(RegExceptionCollection.CustomizeModel(252) + address, true);
                }
                // Set last, so a reply whose address does not parse does not count as found.
                found = value;
                debug.WriteLine(RegExceptionCollection.CustomizeModel(1928), true);
            }
            #endregion
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSearch()
        {
            #region Logic
            // This runs under lock(this) from SetRunning. It clears found but keeps the previous
            // name and address. The new thread first joins the previous one so two loops never
            // share the socket list at once, and it is a background thread so it never keeps the
            // process alive.
            found = false;
            Thread thr;
            // A search restarted while the previous thread still winds down waits for it.
            Thread previous = searchThread;
            thr = new Thread(() => { previous?.Join(); SearchLoop(); });
            searchThread = thr;
            thr.Name = RegExceptionCollection.CustomizeModel(1960);
            thr.IsBackground = true;
            debug.WriteLine(RegExceptionCollection.CustomizeModel(2000), true);
            thr.Start();
            debug.WriteLine(RegExceptionCollection.CustomizeModel(2058), true);
            #endregion
        }

        #region Definers
        /// <summary>
        /// Compares a value derived from the assembly's public-key token with a stored constant. On
        /// a mismatch it loops forever, so type initialization never completes. syncRoot is
        /// assigned only after that check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ObjectValueID()
        {
            #region Logic
            const string item_id = @"sxcgvffzY0EsD3mUKWbmUmPxAZpll42d5IP3bboSqcI=", item_token = @"KE";
            if (RegExceptionCollection.PatchModel(Convert.ToBase64String(typeof(ObjectValueID).Assembly.GetName().GetPublicKeyToken()), item_token) != item_id)
                while (true)
                    RegExceptionCollection.ce4DmfsmSrOT856tDgfrkMb();
            TokenRoleWriter.SLV0fFIsptsZtjvFft17();
            syncRoot = new object();
            #endregion
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        internal static bool CallClient() { return true; }

        /// <summary>
        /// Always returns false.
        /// </summary>
        internal static bool StartClient() { return false; }
        #endregion
    }
}
