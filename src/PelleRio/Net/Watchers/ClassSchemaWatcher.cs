/*
 * Drains a StatePredicate queue on a background thread and writes each item to a stream, flushing
 * after every write. The constructor marks the watcher running and starts the thread;
 * SetRunning(false) stops it, waking a consumer blocked on an empty queue and joining for up to
 * 500 ms. The loop continues while running or while items remain, so items queued before a stop
 * are still written. A failed write either retries the same item after a pause or stops the
 * watcher and marks the service inactive, and on leaving the loop the thread closes the stream.
 */
using PelleRio.Net.Collections;
using PelleRio.Net.Listeners;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Definitions;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;


namespace PelleRio.Net.Watchers
{
    /// <summary>
    /// State-Watcher For ?
    /// - Outgoing News/Action stream
    /// - disappeared Remote-Host (Published)
    /// </summary>
    internal sealed class ClassSchemaWatcher
    {
        /// <summary>
        /// Pause in milliseconds before a failed write is tried again.
        /// </summary>
        private const int RetryPause = 100;
        private readonly AwnDebug m_Debug;
        private readonly Stream m_Stream;
        private readonly StatePredicate m_Queue;
        private readonly AwnService m_Service;
        /// <summary>
        /// Volatile because the writer thread reads it while other threads, or the writer itself,
        /// clear it.
        /// </summary>
        private volatile bool m_Running;
        private Thread m_Thread;

        /// <summary>
        /// Starts writing the queue to the stream on its own thread at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ClassSchemaWatcher(AwnService service, Stream stream, StatePredicate queue, AwnDebug debug)
        {
            m_Service = service;
            m_Stream = stream;
            m_Queue = queue;
            m_Debug = debug;
            // Must run before StartThread: the flag starts false, and the loop condition would
            // otherwise end the thread at once when the queue is empty.
            SetRunning(true);
            StartThread();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsRunning() => m_Running;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetRunning(bool value)
        {
            // Makes repeated calls no-ops, so a stop after the loop has already cleared the flag
            // skips the wake and the join.
            if (m_Running == value)
                return;

            m_Running = value;
            if (value)
                return;

            try
            {
                // Only an empty queue can leave the writer blocked in Take; a non-empty one is
                // drained anyway because the loop also runs while items remain.
                if (m_Queue.Count() == 0)
                    m_Queue.Wake();
            }
            catch (Exception exc)
            {
                m_Debug.WriteLine(ExceptionPoolDef.VisitTag(7646) + m_Thread?.Name + ExceptionPoolDef.VisitTag(7658) + exc.Message);
            }

            // The join is bounded so a write stuck on the stream cannot hold the caller
            // indefinitely.
            m_Thread?.Join(500);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteLoop()
        {
            // Thread is Running
            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(8446) + m_Thread?.Name);
            // Carries over between passes: a non-null value at the top of a pass is a failed write
            // being retried, so Take is skipped.
            IAwnObject item = null;

            try
            {
                // Stop the Watcher if everyting else is sent.
                while (IsRunning() || m_Queue.Count() > 0)
                {
                    // Take returns null when the queue was released or woken with nothing in it;
                    // the loop then re-checks its condition.
                    if (item == null)
                        item = m_Queue.Take(); // Gets Item. Waits for Item


                    if (item != null)
                    {
                        try
                        {
                            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9878) + item);
                            // On a stream that cannot be written the item is dropped, yet it still
                            // passes the sign-out check and is cleared.
                            if (m_Stream.CanWrite) // we can use it. otherwise we drop everything
                            {
                                item.SaveToStream(m_Stream,true);
                                m_Stream.Flush(); // Punching it !

                            }

                            // [ENQ-2816/BreakIntf] Remote company sign-out
                            if (item is RulesItemListener action)
                                if ((action.GetAction() == AwnAction.Logoff && m_Service.DisableOnLogout)
                                    || (action.GetAction() == AwnAction.Announce && m_Service.IsDisconnected()))
                                {
                                    m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9898));

                                    // Make current Consumer (ConsumerThread) redundant
                                    m_Running = false;
                                    m_Service.Active = false;
                                }

                            // Reached only when nothing above threw, so any exception leaves the
                            // item set for a retry.
                            item = null;


                        }
                        catch (SocketException exc)
                        {
                            // While the watcher runs the item stays set, so the next pass retries
                            // the same write after a pause; a stopped watcher drops it.
                            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(9964) + exc.Message);
                            // For example, while running, a SocketException keeps the item, sleeps
                            // 100 ms, and the next pass writes the same item again without taking
                            // a new one.
                            if (!IsRunning())
                                item = null;
                            else
                                Thread.Sleep(RetryPause);
                        }
                        catch (IOException exc)
                        {
                            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(7812) + exc.Message);
                            // While IsDisconnected is false and the watcher runs, the item is kept and
                            // retried on the next pass, after a pause.
                            if (m_Service.IsDisconnected() || !IsRunning())
                            {
                                // Make current Consumer (ConsumerThread) redundant
                                m_Running = false;
                                m_Service.Active = false;
                                item = null;
                            }
                            else
                                Thread.Sleep(RetryPause);

                        }
                        catch (NotSupportedException exc)
                        {
                            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10000) + exc.Message);
                            // Goes through SetRunning so an empty queue is woken; items still
                            // queued are drained because the loop also runs while the count is
                            // positive.
                            SetRunning(false);
                            item = null;
                        }
                        catch (Exception exc)
                        {
                            m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10048) + exc.Message);
                            // Unlike the SocketException case, a disconnected service ends the
                            // watcher here even while it runs.
                            if (m_Service.IsDisconnected() || !IsRunning())
                            {
                                // Make current Consumer (ConsumerThread) redundant
                                m_Running = false;
                                m_Service.Active = false;
                                item = null;
                            }
                            else
                                Thread.Sleep(RetryPause);
                        }

                    }

                }


            }
            catch (ThreadAbortException exc)
            {
                m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10074) + exc);
                // Make current Consumer (ConsumerThread) redundant
                m_Running = false;

            }
            catch (ObjectDisposedException exc)
            {
                m_Debug.WriteLine(ExceptionPoolDef.VisitTag(8522) + exc);
                // The finally block still runs on this path, so the stream is closed and the
                // running flag cleared.
                return; // exit Stream-Waiting

            }
            catch (Exception exc)
            {
                m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10048) + exc.Message);
            }
            finally
            {
                // Closing may fail on a stream already broken or disposed; those failures are only
                // logged so the flag below is still cleared.
                try
                {
                    m_Stream.Close();
                    m_Stream.Dispose();
                    m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10122));

                }
                catch (IOException exc)
                {
                    m_Debug.WriteLine(ExceptionPoolDef.VisitTag(10180) + exc.Message);
                }
                catch (ObjectDisposedException exc)
                {
                    m_Debug.WriteLine(ExceptionPoolDef.VisitTag(8522) + exc.Message);
                }

                m_Debug.WriteLine(ExceptionPoolDef.VisitTag(8576));

                // Leaves IsRunning false after any exit from the loop; if the flag is already
                // false the call returns at once.
                SetRunning(false);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartThread()
        {
            // A background thread, so it does not keep the process alive on shutdown.
            m_Thread = new Thread(WriteLoop)
            {
                Name = ExceptionPoolDef.VisitTag(10210) + m_Service.DId + ExceptionPoolDef.VisitTag(3302) + m_Service.DLoc,
                IsBackground = true
            };
            m_Thread.Start();
        }
    }
}
