using PelleRio.Net.Items;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CyneRa.Exporters
{
  /// <summary>
  /// Single-consumer packet queue. Add enqueues and signals the event, and Take blocks
  /// on that event while the queue is empty.
  /// </summary>
  internal sealed class InterpreterPage : IDisposable
  {
    private readonly AwnDebug m_Debug;
    private bool m_Disposed;
    private Queue m_Queue;
    private ManualResetEvent m_Signal;
    private readonly object m_SyncRoot = new object();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal InterpreterPage(AwnDebug debug)
    {
      this.m_Debug = debug;
      this.m_Queue = new Queue();
      this.m_Signal = new ManualResetEvent(false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal int Count()
    {
      lock (this.m_SyncRoot)
        return this.m_Queue.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Wake() => this.m_Signal.Set();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Clear()
    {
      lock (this.m_SyncRoot)
        this.m_Queue.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Release() => this.Dispose(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal IAwnObject Take()
    {
      // Dispose(bool) sets the queue to null on dispose, so a disposed page yields null instead of
      // throwing.
      if (this.m_Queue == null)
        return null;
      if (this.Count() == 0)
      {
        this.m_Debug.WriteLine("> [Waiting] for packet...");
        // This wakes either from Add with a packet or from Wake with nothing queued.
        // The second case falls through to the empty check below and returns null.
        this.m_Signal.WaitOne();
      }
      lock (this.m_SyncRoot)
      {
      // Reset after waking so the next call on an empty queue blocks again. The null check covers
      // disposal while this thread was waiting.
      this.m_Signal?.Reset();
      // Rechecked because Dispose may have run during the wait.
      if (this.m_Queue == null)
        return null;
      this.m_Debug.WriteLine("> [Restart]...");
      if (this.m_Queue.Count == 0)
        return null;
      return (IAwnObject) this.m_Queue.Dequeue();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Add(IAwnObject item)
    {
      // The non-generic Queue has no locking of its own, so every use of it takes m_SyncRoot.
      // The count logged below includes this packet, so the first push logs "Buffer size: 1".
      lock (this.m_SyncRoot)
      {
      this.m_Queue.Enqueue(item);
      this.m_Debug.WriteLine("> [BufferedOutputStream] Input (" + item?.ToString() + " pushed). Buffer size: " + this.m_Queue.Count.ToString(CultureInfo.InvariantCulture) + "...");
      // Set after the enqueue so a woken reader always finds the packet.
      this.m_Signal.Set();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dispose(bool disposing)
    {
      // Only the first explicit Dispose releases the event and queue. The finalizer passes false
      // and just marks the page disposed.
      lock (this.m_SyncRoot)
      {
      if (!this.m_Disposed && disposing)
      {
        // Wakes a reader blocked on the empty queue, so it returns null.
        this.m_Signal.Set();
        this.m_Signal.Close();
        this.m_Signal = null;
        this.m_Queue = null;
      }
      this.m_Disposed = true;
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    ~InterpreterPage() => this.Dispose(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static InterpreterPage()
    {
      // If this check fails, the loop never ends, so the type never finishes initializing.
      if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof (InterpreterPage).Assembly.GetName().GetPublicKeyToken()), "PY") != "MqiWfGKJri1rkYqtEEFGCDpA7kwqgM1r43/inCNvIyM=")
      {
        while (true)
          ItemCollectionItem.HaltExecution();
      }
    }
  }
}
