using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Definitions;
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;


namespace PelleRio.Net.Collections;

// ENQ-3071
/// <summary>
/// Used to store News, Actions and some other Objects.
/// Gap between each <see cref="Add(IAwnObject)"/> adding and <see cref="Take()"/> should be listenable.
/// We are talking here about microseconds
/// The Wait returns null if Object could not be returned, most of time because of disposing.
/// USE AFTER STREAM LOCK !!!
/// </summary>
internal sealed class StatePredicate : IDisposable
    {
    /// <summary>
    /// Log sink for queue wait, wake and enqueue steps; read-only after construction.
    /// </summary>
    private readonly AwnDebug m_Debug;
    /// <summary>
    /// Set once teardown has run; after that a later explicit dispose no longer closes the event or
    /// drops the queue.
    /// </summary>
    private bool m_Disposed;
    private Queue m_Queue;
        private readonly ManualResetEvent m_Signal;
    /// <summary>
    /// Guards the queue and the event against the producer, the consumer and disposal at once.
    /// </summary>
    private readonly object m_SyncRoot = new object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal StatePredicate(AwnDebug debug)
        {
            m_Debug = debug;
            m_Queue = new Queue();
            m_Signal = new ManualResetEvent(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int Count() { lock (m_SyncRoot) return m_Queue?.Count ?? 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Wake() => m_Signal?.Set();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Clear() { lock (m_SyncRoot) m_Queue?.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Release() => Dispose(true);

        /// <summary>
        /// Blocks while the queue is empty until Add or Wake signals;
        /// returns null when the queue was released or the wake found nothing to take.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal IAwnObject Take()
        {
            if (m_Queue == null)
                return null;

            if (Count() == 0)
            {
            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9682));
            m_Signal?.WaitOne();
            }

            lock (m_SyncRoot)
            {
            // The queue may have been released while this thread was blocked; disposal signals
            // the event before it closes it, so a blocked wait ends here.
            if (m_Queue == null)
                return null;

            // Reset after waking so the next empty wait blocks again; a Set that lands between the
            // Count check and this Reset is lost.
            m_Signal?.Reset();

            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9746));

            if (m_Queue.Count != 0)
            {
            return (IAwnObject)m_Queue.Dequeue();
            }

            return null;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Add(IAwnObject item)
        {
        lock (m_SyncRoot)
        {
        if (m_Queue != null)
        {
        m_Queue.Enqueue(item);
        m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9814) + item + ExceptionPoolDef.VisitTag(7658) + m_Queue.Count.ToString(CultureInfo.InvariantCulture) + ExceptionPoolDef.VisitTag(9856));

        // Only a live queue signals: a disposed one has closed its event.
        m_Signal?.Set();
        }
        }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool disposing)
        {
            lock (m_SyncRoot)
            {
            if (!m_Disposed && disposing)
            {
                m_Queue?.Clear();
                m_Queue = null;
                // Wakes a consumer blocked on the empty queue, so it returns null.
                m_Signal?.Set();
                m_Signal?.Close();
            }

            m_Disposed = true;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        ~StatePredicate() => Dispose(false);
    }
