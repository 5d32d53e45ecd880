using System;
using System.IO;
using CyneRa.Identifiers;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Specifications;
using CyneRa.Watchers;
using PelleRio.Net.Collections;
using PelleRio.Net.Dictionaries;
using PelleRio.Net.Watchers;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// The start of the library: checks the licence, then joins a reader and a queued writer on
    /// one connection stream, and searches for the server.
    /// </summary>
    public sealed class AwnService
    {
        private readonly AwnDebug m_Debug = new AwnDebug();
        private PublisherPage m_Reader;
        private ClassSchemaWatcher m_Writer;
        private volatile bool m_Closed;
        private volatile bool m_Lost;

        public AwnService()
        {
            Queue = new StatePredicate(m_Debug);
        }

        #region Settings

        public string DId { get; set; }

        public string DLoc { get; set; }

        public bool UseMemory { get; set; }

        public string TempDir { get; set; }

        public bool DisableOnLogout { get; set; }

        public bool Active { get; set; }

        #endregion

        #region Events

        public event EventHandler<AwnSend> SendReceived;

        public event EventHandler<AwnMessage> MessageReceived;

        public event EventHandler LinkLost;

        public event StubValDic ServerFound;

        #endregion

        internal StatePredicate Queue { get; }

        /// <summary>
        /// Checks the licence before anything else; a refused licence throws and starts nothing.
        /// </summary>
        public void Open(Stream stream)
        {
            IteratorSystemWatcher.InvokeMapping(typeof(AwnService), this);

            m_Closed = false;
            m_Lost = false;
            m_Reader = new PublisherPage(this, stream, m_Debug);
            m_Writer = new ClassSchemaWatcher(this, stream, Queue, m_Debug);
            Active = true;
        }

        public void Send(IAwnObject awnObject)
        {
            Queue.Add(awnObject);
        }

        /// <summary>
        /// Stops the writer first, so that what is queued is still written, then the reader.
        /// </summary>
        public void Close()
        {
            m_Closed = true;
            Active = false;
            m_Writer?.SetRunning(false);
            m_Reader?.SetProcessing(false);
        }

        public void Search()
        {
            var watcher = AttributeSystemWatcher.GetInstance(m_Debug);
            watcher.ServerFound -= OnServerFound;
            watcher.ServerFound += OnServerFound;
            watcher.Start();
        }

        #region Called by the parts

        internal void OnSendReceived(AwnSend send)
        {
            SendReceived?.Invoke(this, send);
        }

        internal void OnMessageReceived(AwnMessage message)
        {
            MessageReceived?.Invoke(this, message);
        }

        /// <summary>
        /// The link is lost: closes, and tells the listeners unless Close came first.
        /// </summary>
        internal void OnLinkLost()
        {
            m_Lost = true;
            if (m_Closed)
                return;

            Close();
            LinkLost?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The token of the ready notice.
        /// </summary>
        internal string ReadToken()
        {
            return DId;
        }

        /// <summary>
        /// True once the link was reported lost or Close was called.
        /// </summary>
        internal bool IsDisconnected()
        {
            return m_Lost || m_Closed;
        }

        #endregion

        private void OnServerFound(object sender, Parameter e)
        {
            ServerFound?.Invoke(this, e);
        }
    }
}
