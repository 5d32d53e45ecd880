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
        /// Port used both as the UDP destination for the request and for loopback sends.
        /// </summary>
        internal const int _Exception = 23232;
        /// <summary>
        /// Pause in milliseconds between search rounds when no reply arrives.
        /// </summary>
        private const int m_Method = 3000;
        private const string m_System = "AWN-NETMAN";
        private const string helper = "AWN-REQUEST";
        /// <summary>
        /// Per-socket poll timeout in milliseconds; multiplied by 1000 because Socket.Poll takes
        /// microseconds.
        /// </summary>
        private const int m_Utils = 100;
        private static readonly object _Specification;

        /// <summary>
        /// Single shared instance, created lazily by FillMapping under the _Specification lock.
        /// </summary>
        private static AttributeSystemWatcher collection;
        private readonly AwnDebug identifier;
        private readonly List<IPAddress> m_Template;
        private readonly byte[] m_Base;
        private readonly byte[] m_Policy;
        private readonly List<Socket> _Predicate;
        private IPAddress _Val;
        private string _Mapper;
        private bool m_Producer;
        /// <summary>
        /// Volatile so the search thread's unlocked read in PostMapping sees a stop request.
        /// </summary>
        private volatile bool _Rules;
        private bool m_Tokenizer;
        private EndPoint _Filter;
        private string _Writer;
        /// <summary>
        /// The latest search thread; an older one still running leaves the sockets and the flag
        /// to it.
        /// </summary>
        private volatile Thread m_Search;

        /// <summary>
        /// Size of the buffer a reply is received into.
        /// </summary>
        private const int m_Buffer = 1024;

        private AttributeSystemWatcher(AwnDebug network)
        {
            identifier = network;
            m_Template = new List<IPAddress>();
            m_Base = new byte[m_Buffer];
            m_Policy = System.Text.Encoding.ASCII.GetBytes(helper);
            _Predicate = new List<Socket>();
            _Val = IPAddress.None;
            _Writer = string.Empty;
            _Filter = new IPEndPoint(IPAddress.Any, 0);
        }

        private StubValDic m_Printer;
        public event StubValDic CalcMapping
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Lock-free subscribe: retry until no other thread swapped the delegate between
                // the read and the exchange.
                var thisOne = m_Printer;
                while (true)
                {
                    var prior = thisOne;
                    var newOne = (StubValDic)Delegate.Combine(prior, value);
                    thisOne = Interlocked.CompareExchange(ref m_Printer, newOne, prior);
                    if (thisOne == prior) break;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Same compare-and-swap retry loop as add, so concurrent removals are never lost.
                var thisOne = m_Printer;
                while (true)
                {
                    var prior = thisOne;
                    var newOne = (StubValDic)Delegate.Remove(prior, value);
                    thisOne = Interlocked.CompareExchange(ref m_Printer, newOne, prior);
                    if (thisOne == prior) break;
                }
            }
        }
    }
}
