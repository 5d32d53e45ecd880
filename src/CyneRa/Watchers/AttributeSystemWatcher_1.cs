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
            // Same teardown as AwakeMapping; ConcatMapping's flag makes repeated calls do nothing.
            ConcatMapping(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AwakeMapping()
        {
            ConcatMapping(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AttributeSystemWatcher FillMapping(AwnDebug network)
        {
            // Double-checked creation: later calls return the existing instance and ignore their
            // argument.
            if (collection != null)
                return collection;

            
            lock (_Specification)
            {
                if (collection != null)
                    return collection;

                collection = new AttributeSystemWatcher(network);
            }

            return collection;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InstantiateMapping()
        {
            // Stop first so a running search cannot publish a result after the fields are reset.
            MoveMapping();

            lock (this)
            {
                m_Tokenizer = false;
                _Val = System.Net.IPAddress.None;
                _Writer = string.Empty;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TestMapping()
        {
            RunMapping(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveMapping()
        {
            RunMapping(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopMapping()
        {
            // Closes every socket from the last round; the list is emptied so closed sockets are
            // never polled. The list is locked, since Dispose may run while a search uses it.
            lock (_Predicate)
            {
                foreach (var socket in _Predicate)
                {
                    socket.Close();
                }
                _Predicate.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConcatMapping(bool protocol)
        {
            // Runs teardown at most once, whether reached from Dispose, AwakeMapping or the
            // finalizer.
            if (m_Producer)
                return;

            m_Producer = true;

            // The finalizer passes false: it only marks the object done and does not touch sockets
            // or other objects.
            if (!protocol)
                return;

            RunMapping(false);
            PopMapping();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FindMapping()
        {
            // Rebuilt every round so interfaces that come up or go down between rounds are picked
            // up.
            m_Template.Clear();

            try
            {
                foreach (var current in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if(current.OperationalStatus == OperationalStatus.Down)
                        continue;
                    
                    foreach (var address in current.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 is kept, since sockets in InterruptMapping are created for
                        // InterNetwork.
                        if(address.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        identifier.WriteLine(string.Format(ItemCollectionItem.ComputeCustomer(344), address.Address));

                        m_Template.Add(address.Address);
                    }
                }
            }
            catch(Exception ex)
            {
                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(402) + ex.Message, true);
            }

            identifier.WriteLine(ItemCollectionItem.ComputeCustomer(454) + m_Template.Count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetMapping()
        {
            // Copied to a local so a concurrent unsubscribe cannot null the field between check
            // and call.
            var vStubValDic = m_Printer;
            if(vStubValDic == null)
                return;

            vStubValDic(this, new Parameter(_Writer, _Val));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PostMapping()
        {
            lock (_Predicate)
            foreach (var socket in _Predicate)
            {
                try
                {
                    // Waits up to 100 ms per socket, so one pass takes up to 100 ms times the
                    // socket count.
                    if (!socket.Poll(m_Utils*1000, SelectMode.SelectRead))
                        continue;

                    // _Filter is overwritten with the sender, which CompareMapping later reads as
                    // the service address.
                    var num = socket.ReceiveFrom(m_Base, ref _Filter);
                    if (num <= 0)
                        continue;

                    _Mapper = Encoding.ASCII.GetString(m_Base, 0, num);

                    identifier.WriteLine(_Filter + ItemCollectionItem.ComputeCustomer(494) + _Mapper, true);

                    // A reply is ignored if searching was stopped meanwhile, so a late reply is
                    // not recorded.
                    if (!_Mapper.StartsWith(ItemCollectionItem.ComputeCustomer(500)) || !_Rules)
                        continue;

                    CompareMapping(true);
                    return true;
                }
                catch (SocketException ex)
                {
                    identifier.WriteLine(string.Format(ItemCollectionItem.ComputeCustomer(524), socket.LocalEndPoint, ex.ErrorCode, ex.Message), true);
                }
                catch (Exception ex)
                {
                    identifier.WriteLine(ItemCollectionItem.ComputeCustomer(622) + ex, true);
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CloneMapping()
        {
            try
            {
                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(682), true);

                // Each round re-lists interfaces, resends requests, polls once, then sleeps 3000
                // ms unless a match was found. A newer search thread takes over from this one.
                while (ChangeMapping() && m_Search == Thread.CurrentThread)
                {
                    try
                    {
                        FindMapping();
                        WriteMapping();

                        if (PostMapping())
                            break;

                        Thread.Sleep(m_Method);
                    }
                    catch (Exception ex)
                    {
                        identifier.WriteLine(ItemCollectionItem.ComputeCustomer(722) + ex, true);
                    }
                }
                
                // Sockets are closed before listeners run, and listeners are told only when a
                // match was stored.
                PopMapping();

                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(776), true);

                if (ManageMapping())
                    GetMapping();

                // Cleared here because a found reply ends the loop while _Rules is still true; a
                // newer search thread keeps it.
                lock (this)
                {
                    if (m_Search == Thread.CurrentThread)
                        _Rules = false;
                }

                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(834), true);
            }
            catch(Exception ex)
            {
                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(892) + ex, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteMapping()
        {
            // Previous round's sockets are closed before new ones are opened, so each round holds
            // a fresh set.
            PopMapping();

            // A loopback request is always sent first, even when no interface address was found.
            InterruptMapping(null);

            if(m_Template.Count <= 0)
                return;

            foreach (var address in m_Template)
            {
                InterruptMapping(address);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InterruptMapping(IPAddress network)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                IPEndPoint endPoint;
                IPEndPoint connectedAddress;

                // Broadcast must be enabled or sending to the broadcast address fails.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

                if (network == null)
                {
                    identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1090), true);

                    endPoint = new IPEndPoint(IPAddress.Loopback, _Exception);
                    connectedAddress = new IPEndPoint(IPAddress.Any, 0);
                }
                else if (IPAddress.IsLoopback(network))
                {
                    connectedAddress = new IPEndPoint(network, 0);

                    endPoint = new IPEndPoint(IPAddress.Loopback, _Exception);

                    identifier.WriteLine(ItemCollectionItem.ComputeCustomer(962) + network, true);
                }
                else
                {
                    connectedAddress = new IPEndPoint(network, 0);

                    identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1024) + network, true);

                    endPoint = new IPEndPoint(IPAddress.Broadcast, _Exception);
                }

                // Binding to the interface address, port 0, picks a free port and makes the
                // broadcast leave through that interface.
                socket.Bind(connectedAddress);
                socket.SendTo(m_Policy, endPoint);
                // Only sockets whose bind and send succeeded are kept for polling.
                lock (_Predicate)
                    _Predicate.Add(socket);
            }
            catch (Exception ex)
            {
                // A failing interface is logged and skipped; the socket created for it is closed,
                // not kept.
                socket?.Close();
                identifier.WriteLine(ex.ToString(), true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CompareMapping(bool endpoint)
        {
            if (endpoint == m_Tokenizer)
                return;

            lock (this)
            {
                if(endpoint == m_Tokenizer)
                    return;

                if (!endpoint)
                {
                    _Val = System.Net.IPAddress.None;
                    _Writer = string.Empty;
                }
                else
                {
                    // Default address is the sender of the reply; an address embedded in the reply
                    // text overrides it below.
                    _Val = ((IPEndPoint)_Filter).Address;
                    // The name begins 3 characters after the last marker; if the marker is absent,
                    // LastIndexOf returns -1 and the name starts at index 2.
                    _Writer = _Mapper.Substring(_Mapper.LastIndexOf(ItemCollectionItem.ComputeCustomer(1176), StringComparison.Ordinal) + 3);

                    // The name is cut at the first separator, if there is one.
                    if (_Writer.IndexOf(ItemCollectionItem.ComputeCustomer(494), StringComparison.Ordinal) > -1)
                        _Writer = _Writer.Substring(0, _Writer.IndexOf(ItemCollectionItem.ComputeCustomer(494), StringComparison.Ordinal));

                    if (_Mapper.IndexOf(ItemCollectionItem.ComputeCustomer(1186), StringComparison.Ordinal) > -1)
                    {
                        var num = _Mapper.IndexOf(ItemCollectionItem.ComputeCustomer(1186), StringComparison.Ordinal) + 3;
                        var text = _Mapper.Substring(num);

                        // Text after the marker must be an IP address only; anything else throws
                        // before the reply counts as found, and the round is logged and retried.
                        _Val = IPAddress.Parse(text);
                        identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1196) + text, true);
                    }

                    identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1230), true);
                }

                m_Tokenizer = endpoint;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchMapping()
        {
            // Cleared without the lock; RunMapping calls this while already holding it.
            m_Tokenizer = false;

            // Background thread, so a search still running does not keep the process alive. A
            // search restarted while the previous thread still winds down waits for it, so only
            // one thread at a time uses the sockets and buffers.
            var previous = m_Search;
            var vThread = new Thread(() =>
            {
                previous?.Join();
                CloneMapping();
            })
            {
                Name = ItemCollectionItem.ComputeCustomer(1262),
                IsBackground = true
            };
            m_Search = vThread;

            identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1302), true);
            vThread.Start();

            identifier.WriteLine(ItemCollectionItem.ComputeCustomer(1360), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~AttributeSystemWatcher()
        {
            ConcatMapping(false);
        }
    }
}
