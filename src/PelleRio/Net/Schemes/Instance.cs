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
        internal const int _Candidate = 23232;
        private const int configuration = 3000;
        private const string service = "AWN-NETMAN";
        private const string m_Proxy = "AWN-REQUEST";
        private const int item = 100;
        private static readonly object _Client;
        private static Instance definition;
        private readonly AwnDebug attribute;
        private readonly List<IPAddress> initializer;
        private readonly byte[] _Object;
        private readonly byte[] m_Config;
        private readonly List<Socket> order;
        private IPAddress _Descriptor;
        private string parameter;
        private bool property;
        private volatile bool m_Callback;
        private bool getter;
        private EndPoint _Registry;
        private string m_Message;
        // The latest search thread; an older one still running leaves the sockets and the flag to it.
        private volatile Thread m_Search;
        public event Customer NewMerchant;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PopMerchant()
        {
            lock (this)
            {
                return this.m_Callback;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MapMerchant(bool e)
        {
            if (this.m_Callback == e)
            {
                return;
            }
            lock (this)
            {
                if (this.m_Callback == e)
                {
                    return;
                }
                this.attribute.WriteLine(FilterToken.ExcludeToken(296) + e, true);
                this.m_Callback = e;
                if (e)
                {
                    this.QueryMerchant();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPAddress SetMerchant()
        {
            lock (this)
            {
                return this._Descriptor;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExcludeMerchant()
        {
            lock (this)
            {
                return this.getter;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string PrepareMerchant()
        {
            lock (this)
            {
                return this.m_Message;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            ResetMerchant(true);
            GC.SuppressFinalize(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ValidateMerchant()
        {
            ResetMerchant(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Instance CollectMerchant(AwnDebug e)
        {
            if (Instance.definition == null)
            {
                lock (Instance._Client)
                {
                    if (Instance.definition == null)
                    {
                        Instance.definition = new Instance(e);
                    }
                }
            }
            return Instance.definition;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloneMerchant()
        {
            this.ReadMerchant();
            lock (this)
            {
                this.getter = false;
                this.m_Message = string.Empty;
                this._Descriptor = IPAddress.None;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PublishMerchant()
        {
            this.MapMerchant(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReadMerchant()
        {
            this.MapMerchant(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void VerifyMerchant()
        {
            // Locked, since Dispose may run while a search uses the list.
            lock (this.order)
            {
                foreach (Socket current in this.order)
                {
                    current.Close();
                }
                this.order.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetMerchant(bool e)
        {
            if (!this.property)
            {
                this.property = true;
                if (e)
                {
                    this.MapMerchant(false);
                    this.VerifyMerchant();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddMerchant()
        {
            this.initializer.Clear();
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
                            this.initializer.Add(unicastIPAddressInformation.Address);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.attribute.WriteLine(FilterToken.ExcludeToken(344) + ex);
            }
            this.attribute.WriteLine(FilterToken.ExcludeToken(396) + this.initializer.Count.ToString());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InstantiateMerchant()
        {
            this.NewMerchant?.Invoke(this, new MapCandidateMock(this.m_Message, this._Descriptor));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AssetMerchant()
        {
            lock (this.order)
            foreach (Socket current in this.order)
            {
                try
                {
                    if (current.Poll(100000, SelectMode.SelectRead))
                    {
                        int num = current.ReceiveFrom(this._Object, ref this._Registry);
                        if (num > 0)
                        {
                            this.parameter = Encoding.ASCII.GetString(this._Object, 0, num);
                            this.attribute.WriteLine(this._Registry?.ToString() + FilterToken.ExcludeToken(436) + this.parameter, true);
                            if (this.parameter.StartsWith(FilterToken.ExcludeToken(442)) && this.m_Callback)
                            {
                                this.DeleteMerchant(true);
                                return true;
                            }
                        }
                    }
                }
                catch (SocketException ex)
                {
                    this.attribute.WriteLine(string.Format(FilterToken.ExcludeToken(466), current.LocalEndPoint, ex.ErrorCode, ex.Message));
                }
                catch (Exception ex2)
                {
                    this.attribute.WriteLine(FilterToken.ExcludeToken(564) + ex2);
                }
            }
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckMerchant()
        {
            try
            {
                this.attribute.WriteLine(FilterToken.ExcludeToken(624), true);
                while (this.PopMerchant() && this.m_Search == Thread.CurrentThread)
                {
                    try
                    {
                        this.AddMerchant();
                        this.CreateMerchant();
                        if (this.AssetMerchant())
                        {
                            break;
                        }
                        Thread.Sleep(configuration);
                    }
                    catch (Exception ex)
                    {
                        this.attribute.WriteLine(FilterToken.ExcludeToken(664) + ex, true);
                    }
                }
                this.VerifyMerchant();
                this.attribute.WriteLine(FilterToken.ExcludeToken(718), true);
                if (this.ExcludeMerchant())
                {
                    this.InstantiateMerchant();
                }
                lock (this)
                {
                    if (this.m_Search == Thread.CurrentThread)
                        this.m_Callback = false;
                }
                this.attribute.WriteLine(FilterToken.ExcludeToken(776), true);
            }
            catch (Exception ex2)
            {
                this.attribute.WriteLine(FilterToken.ExcludeToken(834) + ex2, true);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateMerchant()
        {
            this.VerifyMerchant();
            this.MoveMerchant(null);
            if (this.initializer.Count > 0)
            {
                foreach (IPAddress current in this.initializer)
                {
                    this.MoveMerchant(current);
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveMerchant(IPAddress e)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Broadcast, _Candidate);
                IPEndPoint localEP;
                if (e == null)
                {
                    this.attribute.WriteLine(FilterToken.ExcludeToken(1032), true);
                    remoteEP = new IPEndPoint(IPAddress.Loopback, _Candidate);
                    localEP = new IPEndPoint(IPAddress.Any, 0);
                }
                else
                {
                    localEP = new IPEndPoint(e, 0);
                    if (IPAddress.IsLoopback(e))
                    {
                        remoteEP = new IPEndPoint(IPAddress.Loopback, _Candidate);
                        this.attribute.WriteLine(FilterToken.ExcludeToken(904) + e, true);
                    }
                    else
                    {
                        this.attribute.WriteLine(FilterToken.ExcludeToken(966) + e, true);
                    }
                }
                socket.Bind(localEP);
                socket.SendTo(this.m_Config, remoteEP);
                lock (this.order)
                    this.order.Add(socket);
            }
            catch (Exception ex)
            {
                socket?.Close();
                this.attribute.WriteLine(ex.ToString());
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteMerchant(bool e)
        {
            if (e == this.getter)
            {
                return;
            }
            lock (this)
            {
                if (e == this.getter)
                {
                    return;
                }
                if (e)
                {
                    this._Descriptor = ((IPEndPoint)this._Registry).Address;
                    this.m_Message = this.parameter.Substring(this.parameter.LastIndexOf(FilterToken.ExcludeToken(1118), StringComparison.Ordinal) + 3);
                    if (this.m_Message.IndexOf(FilterToken.ExcludeToken(436), StringComparison.Ordinal) > -1)
                    {
                        this.m_Message = this.m_Message.Substring(0, this.m_Message.IndexOf(FilterToken.ExcludeToken(436), StringComparison.Ordinal));
                    }
                    if (this.parameter.IndexOf(FilterToken.ExcludeToken(1128), StringComparison.Ordinal) > -1)
                    {
                        string s = this.parameter.Substring(this.parameter.IndexOf(FilterToken.ExcludeToken(1128), StringComparison.Ordinal) + 3);
                        this._Descriptor = IPAddress.Parse(s);
                        this.attribute.WriteLine(FilterToken.ExcludeToken(1138) + s, true);
                    }
                    this.attribute.WriteLine(FilterToken.ExcludeToken(1172), true);
                }
                else
                {
                    this._Descriptor = IPAddress.None;
                    this.m_Message = string.Empty;
                }
                // Set last, so a reply whose address does not parse does not count as found.
                this.getter = e;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void QueryMerchant()
        {
            this.getter = false;
            // A search restarted while the previous thread still winds down waits for it.
            Thread previous = this.m_Search;
            Thread thread = new Thread(() => { previous?.Join(); this.CheckMerchant(); });
            this.m_Search = thread;
            thread.Name = FilterToken.ExcludeToken(1204);
            thread.IsBackground = true;
            this.attribute.WriteLine(FilterToken.ExcludeToken(1244), true);
            thread.Start();
            this.attribute.WriteLine(FilterToken.ExcludeToken(1302), true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Instance()
        {
            this.ResetMerchant(false);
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
            Instance._Client = new object();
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
