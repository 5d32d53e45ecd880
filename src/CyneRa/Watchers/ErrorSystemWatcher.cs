/*
 * Writes queued packets to a stream on one background thread until stopped. The constructor marks
 * the watcher running and starts the thread. WriteLoop repeatedly takes packets from the
 * InterpreterPage, which blocks while the queue is empty, then writes and flushes each to the
 * stream. Write errors either retry the same packet or stop the watcher and clear the service's
 * Active flag. SetRunning(false) wakes a blocked reader and briefly joins the thread, and the loop
 * closes the stream on exit.
 */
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
  /// Runs a background thread that drains the InterpreterPage queue into the stream. m_Running is
  /// the run flag.
  /// </summary>
  internal sealed class ErrorSystemWatcher
  {
    /// <summary>Pause in milliseconds before a failed write is tried again.</summary>
    private const int RetryPause = 100;
    private readonly AwnDebug m_Debug;
    private readonly Stream m_Stream;
    private readonly InterpreterPage m_Queue;
    private readonly AwnService m_Service;
    /// <summary>
    /// Volatile because the writer thread and callers of SetRunning both write this flag and both
    /// threads read it.
    /// </summary>
    private volatile bool m_Running;
    private Thread m_Thread;

    /// <summary>
    /// Starts writing the queue to the stream on its own thread at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal ErrorSystemWatcher(AwnService service, Stream stream, InterpreterPage queue, AwnDebug debug)
    {
      this.m_Service = service;
      this.m_Stream = stream;
      this.m_Queue = queue;
      this.m_Debug = debug;
      // Must come before StartThread, or the loop could see false at its first check and exit at
      // once. Here m_Thread is still null, but setting true returns before it is used.
      this.SetRunning(true);
      this.StartThread();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal bool IsRunning() => this.m_Running;

    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    internal void SetRunning(bool value)
    {
      if (this.m_Running == value)
        return;
      this.m_Running = value;
      if (value)
        return;
      try
      {
        // A non-empty queue means Take will not block, so a wake is only sent when it is empty.
        if (this.m_Queue.Count() == 0)
          this.m_Queue.Wake();
      }
      catch (Exception ex)
      {
        this.m_Debug.WriteLine("> [For " + this.m_Thread.Name + " writeThread]" + ex.Message);
      }
      // Waits at most 500 ms for the writer to finish, so the thread may still be running when
      // this returns.
      this.m_Thread.Join(500);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WriteLoop()
    {
      this.m_Debug.WriteLine("Starting packets reader thread" + this.m_Thread.Name);
      IAwnObject awnObject = null;
      try
      {
        // Once stopped, the loop keeps going until queued packets are written, so stopping drains
        // the queue.
        while (this.IsRunning() || this.m_Queue.Count() > 0)
        {
          // A non-null packet left from a failed write is retried instead of taking a new one.
          if (awnObject == null)
            awnObject = this.m_Queue.Take();
          if (awnObject != null)
          {
            try
            {
              this.m_Debug.WriteLine("Write " + awnObject.ToString());
              awnObject.SaveToStream(this.m_Stream, true);
              this.m_Stream.Flush();
              // A Logoff sent while DisableOnLogout is set, or an Announce when IsDisconnected
              // returns true, stops exporting once the loop drains.
              if (awnObject is ExporterSpecificationList exporterSpecificationList && (exporterSpecificationList.GetAction() == AwnAction.Logoff && this.m_Service.DisableOnLogout || exporterSpecificationList.GetAction() == AwnAction.Announce && this.m_Service.IsDisconnected()))
              {
                this.m_Debug.WriteLine("Disable asynchronous exports, because server you logout from server...");
                this.m_Running = false;
                this.m_Service.Active = false;
              }
              // Clearing marks the packet done, so the next pass takes a fresh one.
              awnObject = null;
            }
            catch (SocketException ex)
            {
              this.m_Debug.WriteLine("> [ERROR][SocketException] on writing the data to stream" + ex.Message);
              // Socket errors keep the same packet for retry after a pause while the watcher runs; a
              // stopped watcher drops it, so the loop ends once the queue is empty.
              if (!this.IsRunning())
                awnObject = null;
              else
                Thread.Sleep(RetryPause);
              continue;
            }
            catch (IOException ex)
            {
              this.m_Debug.WriteLine("> [ERROR][IOException] on writing the data to stream" + ex.Message);
              // Other IO errors also retry after a pause unless IsDisconnected says to stop or the
              // watcher was stopped. In that case the packet is dropped and exporting is turned off.
              if (this.m_Service.IsDisconnected() || !this.IsRunning())
              {
                this.m_Running = false;
                this.m_Service.Active = false;
                awnObject = null;
                continue;
              }
              Thread.Sleep(RetryPause);
              continue;
            }
            catch (NotSupportedException ex)
            {
              this.m_Debug.WriteLine("> [ERROR][NotSupportedException] on writing the data to stream" + ex.Message);
              // Unlike the other errors, there is no retry: the packet is dropped and the
              // service's Active flag is left unchanged.
              this.SetRunning(false);
              awnObject = null;
              continue;
            }
            catch (Exception ex)
            {
              this.m_Debug.WriteLine("> [ERROR][Exception] on writing packet" + ex.Message);
              if (this.m_Service.IsDisconnected() || !this.IsRunning())
              {
                this.m_Running = false;
                this.m_Service.Active = false;
                awnObject = null;
                continue;
              }
              Thread.Sleep(RetryPause);
              continue;
            }
          }
        }
      }
      catch (ThreadAbortException ex)
      {
        this.m_Debug.WriteLine("> [ThreadAbortException] writing thread aborted: " + ex?.ToString());
        // Without ResetAbort the abort would be raised again at the end of this catch block.
        Thread.ResetAbort();
        this.m_Running = false;
      }
      catch (ObjectDisposedException ex)
      {
        this.m_Debug.WriteLine("> [ObjectDisposedException] stream already disposed: " + ex?.ToString());
      }
      catch (Exception ex)
      {
        this.m_Debug.WriteLine("> [ERROR][Exception] on writing packet" + ex.Message);
      }
      finally
      {
        try
        {
          // Every exit path closes the stream passed to the constructor, so callers should not
          // reuse it afterwards.
          this.m_Stream.Close();
          this.m_Stream.Dispose();
          this.m_Debug.WriteLine("> Output stream closed...");
        }
        catch (IOException ex)
        {
          this.m_Debug.WriteLine("> [ERROR][IOException] on closing the stream" + ex.Message);
        }
        catch (ObjectDisposedException ex)
        {
          this.m_Debug.WriteLine("> [ObjectDisposedException] stream already disposed: " + ex.Message);
        }
        this.m_Debug.WriteLine("> Writing thread stopped...");
        // m_Running is often already false here, and SetRunning then returns at once.
        this.SetRunning(false);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartThread()
    {
      // A background thread does not keep the process alive. The name built from DId and DLoc
      // appears in the log lines.
      this.m_Thread = new Thread(new ThreadStart(this.WriteLoop))
      {
        Name = "timer_thread[" + this.m_Service.DId + " - " + this.m_Service.DLoc + "]",
        IsBackground = true
      };
      this.m_Thread.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ErrorSystemWatcher()
    {
      // Compares a value computed from the assembly's Base64 public key token with a fixed string.
      // On mismatch it loops forever calling HaltExecution, so the type never finishes
      // initializing.
      if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof (ErrorSystemWatcher).Assembly.GetName().GetPublicKeyToken()), "nZ") != "qiR1NfYfAOD8InMPTKtaEsZPWMXhNXw4KRQCwsbFAt4=")
      {
        while (true)
          ItemCollectionItem.HaltExecution();
      }
    }
  }
}
