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
  /// Single-consumer packet queue. OrderPage enqueues and signals the event, and ComputePage blocks
  /// on that event while the queue is empty.
  /// </summary>
  internal sealed class InterpreterPage : IDisposable
  {
    private readonly AwnDebug messagePage;
    private bool m_DecoratorPage;
    private Queue m_ListPage;
    private ManualResetEvent _ReaderPage;
    private readonly object m_SyncPage = new object();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal InterpreterPage(AwnDebug message)
    {
      this.messagePage = message;
      this.m_ListPage = new Queue();
      this._ReaderPage = new ManualResetEvent(false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal int ValidatePage()
    {
      lock (this.m_SyncPage)
        return this.m_ListPage.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
      this.ManagePage(true);
      GC.SuppressFinalize((object) this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ChangePage() => this._ReaderPage.Set();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RunPage()
    {
      lock (this.m_SyncPage)
        this.m_ListPage.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ExcludePage() => this.ManagePage(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal IAwnObject ComputePage()
    {
      // ManagePage sets the queue to null on dispose, so a disposed page yields null instead of
      // throwing.
      if (this.m_ListPage == null)
        return null;
      if (this.ValidatePage() == 0)
      {
        this.messagePage.WriteLine("> [Waiting] for packet...");
        // This wakes either from OrderPage with a packet or from ChangePage with nothing queued.
        // The second case falls through to the empty check below and returns null.
        this._ReaderPage.WaitOne();
      }
      lock (this.m_SyncPage)
      {
      ManualResetEvent readerPage = this._ReaderPage;
      // Reset after waking so the next call on an empty queue blocks again. The null check covers
      // disposal while this thread was waiting.
      if (readerPage != null)
        readerPage.Reset();
      // Rechecked because Dispose may have run during the wait.
      if (this.m_ListPage == null)
        return null;
      this.messagePage.WriteLine("> [Restart]...");
      if (this.m_ListPage.Count == 0)
        return null;
      return (IAwnObject) this.m_ListPage.Dequeue();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OrderPage(IAwnObject dictPage)
    {
      // The non-generic Queue has no locking of its own, so every use of it takes m_SyncPage.
      // The count logged below includes this packet, so the first push logs "Buffer size: 1".
      lock (this.m_SyncPage)
      {
      this.m_ListPage.Enqueue((object) dictPage);
      AwnDebug messagePage = this.messagePage;
      string[] strArray = new string[5];
      strArray[0] = "> [BufferedOutputStream] Input (";
      strArray[1] = dictPage?.ToString();
      strArray[2] = " pushed). Buffer size: ";
      strArray[3] = this.m_ListPage.Count.ToString((IFormatProvider) CultureInfo.InvariantCulture);
      strArray[4] = "...";
      messagePage.WriteLine(string.Concat(strArray));
      // Set after the enqueue so a woken reader always finds the packet.
      this._ReaderPage.Set();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ManagePage(bool isNewObj)
    {
      // Only the first explicit Dispose releases the event and queue. The finalizer passes false
      // and just marks the page disposed.
      lock (this.m_SyncPage)
      {
      if (!this.m_DecoratorPage && isNewObj)
      {
        // Wakes a reader blocked on the empty queue, so it returns null.
        this._ReaderPage.Set();
        this._ReaderPage.Close();
        this._ReaderPage = null;
        this.m_ListPage = null;
      }
      this.m_DecoratorPage = true;
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    ~InterpreterPage() => this.ManagePage(false);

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
