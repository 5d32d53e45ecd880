using PelleRio.Net.Items;
using PelleRio.Net.Lists;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Exporters;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CyneRa.Watchers
{
  /// <summary>
  /// Runs a background thread that drains the InterpreterPage queue into the stream. m_ItemPage is
  /// the run flag.
  /// </summary>
  internal sealed class ErrorSystemWatcher
  {
    /// <summary>Pause in milliseconds before a failed write is tried again.</summary>
    private const int m_PausePage = 100;
    private readonly AwnDebug m_ParamPage;
    private readonly Stream _RolePage;
    private readonly InterpreterPage watcherPage;
    private readonly AwnService _StrategyPage;
    private volatile bool m_ItemPage;
    private Thread reponsePage;

    /// <summary>
    /// Starts writing the queue to the stream on its own thread at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal ErrorSystemWatcher(AwnService strategy, Stream role, InterpreterPage watcher, AwnDebug param)
    {
      this._StrategyPage = strategy;
      this._RolePage = role;
      this.watcherPage = watcher;
      this.m_ParamPage = param;
      this.DestroyPage(true);
      this.UpdatePage();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal bool AddPage() => this.m_ItemPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal void DestroyPage(bool newState)
    {
      // Setting the same state again is a no-op, so repeated stop calls do nothing.
      if (this.m_ItemPage == newState)
        return;
      this.m_ItemPage = newState;
      if (newState)
        return;
      try
      {
        // A reader blocked on an empty queue is woken so it can see the cleared flag and leave its
        // loop.
        if (this.watcherPage.ValidatePage() == 0)
          this.watcherPage.ChangePage();
      }
      catch (Exception ex)
      {
        this.m_ParamPage.WriteLine("> [For " + this.reponsePage.Name + " writeThread]" + ex.Message);
      }
      // Waits at most 500 ms. The writer may still be running when this returns.
      this.reponsePage.Join(500);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LogoutPage()
    {
      this.m_ParamPage.WriteLine("Starting packets reader thread" + this.reponsePage.Name);
      IAwnObject awnObject = (IAwnObject) null;
      try
      {
        // After the flag is cleared, packets already queued are still written before the loop
        // ends.
        while (this.AddPage() || this.watcherPage.ValidatePage() > 0)
        {
          // A packet whose write failed stays in awnObject and is retried on the next pass, not
          // replaced by a new dequeue.
          if (awnObject == null)
            awnObject = this.watcherPage.ComputePage();
          if (awnObject != null)
          {
            try
            {
              this.m_ParamPage.WriteLine("Write " + awnObject.ToString());
              awnObject.SaveToStream(this._RolePage, true);
              this._RolePage.Flush();
              // A Logoff sent while DisableOnLogout is set, or an Announce when IsDisconnected
              // returns true, stops exporting once the loop drains.
              if (awnObject is ExporterSpecificationList exporterSpecificationList && (exporterSpecificationList.RevertCustomer() == AwnAction.Logoff && this._StrategyPage.DisableOnLogout || exporterSpecificationList.RevertCustomer() == AwnAction.Announce && this._StrategyPage.IsDisconnected()))
              {
                this.m_ParamPage.WriteLine("Disable asynchronous exports, because server you logout from server...");
                this.m_ItemPage = false;
                this._StrategyPage.Active = false;
              }
              // Cleared only after a successful write and flush.
              awnObject = (IAwnObject) null;
            }
            catch (SocketException ex)
            {
              this.m_ParamPage.WriteLine("> [ERROR][SocketException] on writing the data to stream" + ex.Message);
              // Socket errors keep the same packet for retry after a pause while the watcher runs; a
              // stopped watcher drops it, so the loop ends once the queue is empty.
              if (!this.AddPage())
                awnObject = (IAwnObject) null;
              else
                Thread.Sleep(m_PausePage);
              continue;
            }
            catch (IOException ex)
            {
              this.m_ParamPage.WriteLine("> [ERROR][IOException] on writing the data to stream" + ex.Message);
              // Other IO errors also retry after a pause unless IsDisconnected says to stop or the
              // watcher was stopped. In that case the packet is dropped and exporting is turned off.
              if (this._StrategyPage.IsDisconnected() || !this.AddPage())
              {
                this.m_ItemPage = false;
                this._StrategyPage.Active = false;
                awnObject = (IAwnObject) null;
                continue;
              }
              Thread.Sleep(m_PausePage);
              continue;
            }
            catch (NotSupportedException ex)
            {
              this.m_ParamPage.WriteLine("> [ERROR][NotSupportedException] on writing the data to stream" + ex.Message);
              // The stream cannot be written, so the watcher stops and the packet is discarded.
              this.DestroyPage(false);
              awnObject = (IAwnObject) null;
              continue;
            }
            catch (Exception ex)
            {
              this.m_ParamPage.WriteLine("> [ERROR][Exception] on writing packet" + ex.Message);
              if (this._StrategyPage.IsDisconnected() || !this.AddPage())
              {
                this.m_ItemPage = false;
                this._StrategyPage.Active = false;
                awnObject = (IAwnObject) null;
                continue;
              }
              Thread.Sleep(m_PausePage);
              continue;
            }
          }
        }
      }
      catch (ThreadAbortException ex)
      {
        this.m_ParamPage.WriteLine("> [ThreadAbortException] writing thread aborted: " + ex?.ToString());
        // Cancels the abort so the finally block still closes the stream.
        Thread.ResetAbort();
        this.m_ItemPage = false;
      }
      catch (ObjectDisposedException ex)
      {
        this.m_ParamPage.WriteLine("> [ObjectDisposedException] stream already disposed: " + ex?.ToString());
      }
      catch (Exception ex)
      {
        this.m_ParamPage.WriteLine("> [ERROR][Exception] on writing packet" + ex.Message);
      }
      finally
      {
        // The stream is closed on every exit path, so it must not be reused after this thread
        // ends.
        try
        {
          this._RolePage.Close();
          this._RolePage.Dispose();
          this.m_ParamPage.WriteLine("> Output stream closed...");
        }
        catch (IOException ex)
        {
          this.m_ParamPage.WriteLine("> [ERROR][IOException] on closing the stream" + ex.Message);
        }
        catch (ObjectDisposedException ex)
        {
          this.m_ParamPage.WriteLine("> [ObjectDisposedException] stream already disposed: " + ex.Message);
        }
        this.m_ParamPage.WriteLine("> Writing thread stopped...");
        this.DestroyPage(false);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePage()
    {
      // A background thread, so it does not keep the process alive on shutdown.
      this.reponsePage = new Thread(new ThreadStart(this.LogoutPage))
      {
        Name = "timer_thread[" + this._StrategyPage.DId + " - " + this._StrategyPage.DLoc + "]",
        IsBackground = true
      };
      this.reponsePage.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ErrorSystemWatcher()
    {
      // A mismatch makes the static constructor loop forever, blocking every use of this type.
      if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof (ErrorSystemWatcher).Assembly.GetName().GetPublicKeyToken()), "nZ") != "qiR1NfYfAOD8InMPTKtaEsZPWMXhNXw4KRQCwsbFAt4=")
      {
        while (true)
          ItemCollectionItem.HaltExecution();
      }
    }
  }
}
