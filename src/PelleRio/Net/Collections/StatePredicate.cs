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
/// Gap between each <see cref="NewPredicate(IAwnObject)"/> adding and <see cref="LoginPredicate()"/> should be listenable.
/// We are talking here about microseconds
/// The Wait returns null if Object could not be returned, most of time because of disposing.
/// USE AFTER STREAM LOCK !!!
/// </summary>
internal sealed class StatePredicate : IDisposable
    {
    /// <summary>
    /// Log sink for queue wait, wake and enqueue steps; read-only after construction.
    /// </summary>
    private readonly AwnDebug _PagePredicate;
    /// <summary>
    /// Set once teardown has run; after that a later explicit dispose no longer closes the event or
    /// drops the queue.
    /// </summary>
    private bool m_PrinterPredicate;
    private Queue m_IteratorPredicate;
        private readonly ManualResetEvent _AdvisorPredicate;
    /// <summary>
    /// Guards the queue and the event against the producer, the consumer and disposal at once.
    /// </summary>
    private readonly object _SyncPredicate = new object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal StatePredicate(AwnDebug page)
        {
            _PagePredicate = page;
            m_IteratorPredicate = new Queue();
            _AdvisorPredicate = new ManualResetEvent(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int CheckPredicate() { lock (_SyncPredicate) return m_IteratorPredicate?.Count ?? 0; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            DisablePredicate(true);
            GC.SuppressFinalize(this);
            
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CustomizePredicate() => _AdvisorPredicate?.Set();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ValidatePredicate() { lock (_SyncPredicate) m_IteratorPredicate?.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LogoutPredicate() => DisablePredicate(true);

        /// <summary>
        /// Blocks while the queue is empty until NewPredicate or CustomizePredicate signals;
        /// returns null when the queue was released or the wake found nothing to take.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal IAwnObject LoginPredicate()
        {
            if (m_IteratorPredicate == null)
                return null;

            if (CheckPredicate() == 0)
            {
            _PagePredicate.WriteLine(ExceptionPoolDef.VisitTag(9682));
            _AdvisorPredicate?.WaitOne();
            }

            lock (_SyncPredicate)
            {
            // The queue may have been released while this thread was blocked; disposal signals
            // the event before it closes it, so a blocked wait ends here.
            if (m_IteratorPredicate == null)
                return null;

            // Reset after waking so the next empty wait blocks again; a Set that lands between the
            // Count check and this Reset is lost.
            _AdvisorPredicate?.Reset();

            _PagePredicate.WriteLine(ExceptionPoolDef.VisitTag(9746));

            if (m_IteratorPredicate.Count != 0)
            {
            return (IAwnObject)m_IteratorPredicate.Dequeue();
            }

            return null;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void NewPredicate(IAwnObject _Self)
        {
        lock (_SyncPredicate)
        {
        if (m_IteratorPredicate != null)
        {
        m_IteratorPredicate.Enqueue(_Self);
        _PagePredicate.WriteLine(ExceptionPoolDef.VisitTag(9814) + _Self + ExceptionPoolDef.VisitTag(7658) + m_IteratorPredicate.Count.ToString(CultureInfo.InvariantCulture) + ExceptionPoolDef.VisitTag(9856));

        // Only a live queue signals: a disposed one has closed its event.
        _AdvisorPredicate?.Set();
        }
        }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisablePredicate(bool _Dispose)
        {
            lock (_SyncPredicate)
            {
            if (!m_PrinterPredicate && _Dispose)
            {
                m_IteratorPredicate?.Clear();
                m_IteratorPredicate = null;
                // Wakes a consumer blocked on the empty queue, so it returns null.
                _AdvisorPredicate?.Set();
                _AdvisorPredicate?.Close();
            }

            m_PrinterPredicate = true;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        ~StatePredicate() => DisablePredicate(false);
    }
