/*
 * Finds a service on the local network over UDP. A background search thread sends a fixed request
 * from one socket per local IPv4 address, plus one socket aimed at loopback, and then polls those
 * sockets for a reply. Start and Stop change the running flag through SetRunning, which starts
 * SearchLoop on a new thread. The loop ends when a reply with the expected prefix arrives or when
 * the flag is cleared. SetFound then parses the sender's address and name from that reply under
 * the instance lock, and SearchLoop raises ServerFound.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using PelleRio.Net.Dictionaries;
using PelleRio.Net.Items;
using CyneRa.PelleRio;
using CyneRa.Identifiers;

namespace CyneRa.Watchers
{
    internal sealed partial class AttributeSystemWatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Same teardown as Close; Dispose(bool)'s flag makes repeated calls do nothing.
            Dispose(true);
            // Teardown has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            // Finalization stays registered. When the finalizer runs, m_Disposed is already set,
            // so it does nothing.
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AttributeSystemWatcher GetInstance(AwnDebug debug)
        {
            // The unlocked check avoids taking the lock once the instance exists. The debug
            // argument is used only by the call that creates the instance, and later calls ignore
            // it.
            if (m_Instance != null)
                return m_Instance;

            
            lock (m_SyncRoot)
            {
                // Checked again under the lock so that two callers racing past the first check do
                // not both create an instance.
                if (m_Instance != null)
                    return m_Instance;

                m_Instance = new AttributeSystemWatcher(debug);
            }

            return m_Instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            // Stopping first means no new search starts. The fields are then cleared under the
            // same lock SetFound takes, so readers never see a partly updated address and name.
            Stop();

            lock (this)
            {
                m_Found = false;
                m_ServerAddress = System.Net.IPAddress.None;
                m_ServerName = string.Empty;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            // Does nothing if already running. Otherwise SetRunning starts a fresh search thread.
            SetRunning(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            // Only clears the flag. The search thread notices at its next loop check, so Stop
            // returns without waiting for it.
            SetRunning(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloseSockets()
        {
            // Closes every socket from the last round; the list is emptied so closed sockets are
            // never polled. The list is locked, since Dispose may run while a search uses it.
            lock (m_Sockets)
            {
                foreach (var socket in m_Sockets)
                {
                    socket.Close();
                }
                m_Sockets.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool disposing)
        {
            // Runs teardown at most once, whether reached from Dispose, Close or the
            // finalizer.
            if (m_Disposed)
                return;

            m_Disposed = true;

            if (!disposing)
                return;

            SetRunning(false);
            CloseSockets();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectAddresses()
        {
            // Rebuilt from scratch each round, so interfaces that came up or went down since the
            // last round are picked up.
            m_LocalAddresses.Clear();

            try
            {
                foreach (var current in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces in any state other than Down are still used, including Unknown or
                    // Testing.
                    if(current.OperationalStatus == OperationalStatus.Down)
                        continue;
                    
                    foreach (var address in current.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 is kept, since sockets in SendRequest are created for
                        // InterNetwork.
                        if(address.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        m_Debug.WriteLine(string.Format(ItemCollectionItem.ComputeCustomer(344), address.Address));

                        m_LocalAddresses.Add(address.Address);
                    }
                }
            }
            catch(Exception ex)
            {
                // An enumeration failure is logged, and the round goes on with whatever addresses
                // were gathered before it, possibly none.
                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(402) + ex.Message, true);
            }

            m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(454) + m_LocalAddresses.Count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnServerFound()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invocation.
            var handler = m_ServerFound;
            if(handler == null)
                return;

            // Raised on the search thread, so handlers run there and not on the thread that called
            // Start.
            handler(this, new Parameter(m_ServerName, m_ServerAddress));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReceiveResponses()
        {
            // The list lock is held for the whole pass, so CloseSockets on another thread cannot
            // close a socket mid-poll. A pass over n sockets with no data waits about n × 100 ms.
            lock (m_Sockets)
            foreach (var socket in m_Sockets)
            {
                try
                {
                    // Poll takes microseconds: 100 × 1000 = 100 000 µs, which is 100 ms per
                    // socket.
                    if (!socket.Poll(PollTimeout*1000, SelectMode.SelectRead))
                        continue;

                    // m_RemoteEndPoint is overwritten with the sender, which SetFound later reads as
                    // the service address.
                    var num = socket.ReceiveFrom(m_ReceiveBuffer, ref m_RemoteEndPoint);
                    if (num <= 0)
                        continue;

                    // Only the first num bytes are decoded. Bytes past num may still hold an
                    // earlier, longer reply.
                    m_Response = Encoding.ASCII.GetString(m_ReceiveBuffer, 0, num);

                    m_Debug.WriteLine(m_RemoteEndPoint + ItemCollectionItem.ComputeCustomer(494) + m_Response, true);

                    // A reply with a different prefix is skipped, and so is a matching reply after
                    // Stop, so a stopped search never reports found.
                    if (!m_Response.StartsWith(ItemCollectionItem.ComputeCustomer(500)) || !m_Running)
                        continue;

                    // Returns at the first matching reply, and the remaining sockets are not read
                    // this round.
                    SetFound(true);
                    return true;
                }
                catch (SocketException ex)
                {
                    // A socket error is logged, and the next socket is still polled.
                    m_Debug.WriteLine(string.Format(ItemCollectionItem.ComputeCustomer(524), socket.LocalEndPoint, ex.ErrorCode, ex.Message), true);
                }
                catch (Exception ex)
                {
                    m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(622) + ex, true);
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchLoop()
        {
            try
            {
                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(682), true);

                // Each round re-lists interfaces, resends requests, polls once, then sleeps 3000
                // ms unless a match was found. A newer search thread takes over from this one.
                while (IsRunning() && m_SearchThread == Thread.CurrentThread)
                {
                    try
                    {
                        CollectAddresses();
                        SendRequests();

                        if (ReceiveResponses())
                            break;

                        // Reached only when no socket gave a matching reply in this round.
                        Thread.Sleep(RetryDelay);
                    }
                    catch (Exception ex)
                    {
                        // A failing round is logged, and the loop goes straight to its next round
                        // without the sleep.
                        m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(722) + ex, true);
                    }
                }
                
                // Runs however the loop ended: by a match, by a stop, or by a newer thread taking
                // over.
                CloseSockets();

                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(776), true);

                // ServerFound is raised only when a reply set the found flag. This happens after
                // the sockets are closed and before the running flag is cleared.
                if (IsFound())
                    OnServerFound();

                // Cleared here because a found reply ends the loop while m_Running is still true; a
                // newer search thread keeps it.
                lock (this)
                {
                    if (m_SearchThread == Thread.CurrentThread)
                        m_Running = false;
                }

                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(834), true);
            }
            catch(Exception ex)
            {
                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(892) + ex, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequests()
        {
            // The previous round's sockets are closed before new ones open, so the list holds only
            // this round's sockets.
            CloseSockets();

            // The loopback request is sent even when no interface addresses were collected.
            SendRequest(null);

            if(m_LocalAddresses.Count <= 0)
                return;

            foreach (var address in m_LocalAddresses)
            {
                SendRequest(address);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendRequest(IPAddress address)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                IPEndPoint target;
                IPEndPoint local;

                // Without the Broadcast option, SendTo to the broadcast address fails.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                if (address == null)
                {
                    m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1090), true);

                    // Bound to any address on a system-chosen port, and aimed at the service port
                    // on loopback.
                    target = new IPEndPoint(IPAddress.Loopback, Port);
                    local = new IPEndPoint(IPAddress.Any, 0);
                }
                else if (IPAddress.IsLoopback(address))
                {
                    // A loopback interface address sends to loopback from that address instead of
                    // broadcasting.
                    local = new IPEndPoint(address, 0);

                    target = new IPEndPoint(IPAddress.Loopback, Port);

                    m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(962) + address, true);
                }
                else
                {
                    local = new IPEndPoint(address, 0);

                    m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1024) + address, true);

                    target = new IPEndPoint(IPAddress.Broadcast, Port);
                }

                // Port 0 lets the system pick a free local port.
                socket.Bind(local);
                socket.SendTo(m_RequestBytes, target);
                // Only sockets that bound and sent without error are kept for polling.
                lock (m_Sockets)
                    m_Sockets.Add(socket);
            }
            catch (Exception ex)
            {
                // A failing interface is logged and skipped; the socket created for it is closed,
                // not kept.
                socket?.Close();
                m_Debug.WriteLine(ex.ToString(), true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFound(bool value)
        {
            // The unlocked check skips the lock when nothing changes, and it is rechecked under
            // the lock for racing callers.
            if (value == m_Found)
                return;

            lock (this)
            {
                if(value == m_Found)
                    return;

                if (!value)
                {
                    m_ServerAddress = System.Net.IPAddress.None;
                    m_ServerName = string.Empty;
                }
                else
                {
                    // The sender of the matching reply, taken from the endpoint that ReceiveFrom
                    // filled in.
                    m_ServerAddress = ((IPEndPoint)m_RemoteEndPoint).Address;
                    // The name starts 3 characters past the last occurrence of the marker. If the
                    // marker is absent, LastIndexOf gives -1, so the name starts at index 2 of the
                    // reply.
                    m_ServerName = m_Response.Substring(m_Response.LastIndexOf(ItemCollectionItem.ComputeCustomer(1176), StringComparison.Ordinal) + 3);

                    // The name is cut at the first occurrence of this marker, if there is one.
                    if (m_ServerName.IndexOf(ItemCollectionItem.ComputeCustomer(494), StringComparison.Ordinal) > -1)
                        m_ServerName = m_ServerName.Substring(0, m_ServerName.IndexOf(ItemCollectionItem.ComputeCustomer(494), StringComparison.Ordinal));

                    // When the reply carries this marker, the text 3 characters past its first
                    // occurrence replaces the sender address.
                    if (m_Response.IndexOf(ItemCollectionItem.ComputeCustomer(1186), StringComparison.Ordinal) > -1)
                    {
                        var num = m_Response.IndexOf(ItemCollectionItem.ComputeCustomer(1186), StringComparison.Ordinal) + 3;
                        var text = m_Response.Substring(num);

                        // Text after the marker must be an IP address only; anything else throws
                        // before the reply counts as found, and the round is logged and retried.
                        m_ServerAddress = IPAddress.Parse(text);
                        m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1196) + text, true);
                    }

                    m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1230), true);
                }

                // Set last, so the found flag is true only after the address and name are filled
                // in.
                m_Found = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSearch()
        {
            // Cleared without the lock; SetRunning calls this while already holding it.
            m_Found = false;

            // Background thread, so a search still running does not keep the process alive. A
            // search restarted while the previous thread still winds down waits for it, so only
            // one thread at a time uses the sockets and buffers.
            var previous = m_SearchThread;
            var thread = new Thread(() =>
            {
                previous?.Join();
                SearchLoop();
            })
            {
                Name = ItemCollectionItem.ComputeCustomer(1262),
                IsBackground = true
            };
            // Recorded before Start so that the new thread's loop check succeeds and any older
            // thread sees it has been replaced.
            m_SearchThread = thread;

            m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1302), true);
            thread.Start();

            m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(1360), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~AttributeSystemWatcher()
        {
            // Passes false, so only the disposed flag is set and sockets are not touched from the
            // finalizer thread.
            Dispose(false);
        }
    }
}
