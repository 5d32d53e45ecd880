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
        private const int m_PausePredicate = 100;
        private readonly AwnDebug _SystemPredicate;
        private readonly Stream _CollectionPredicate;
        private readonly StatePredicate _WorkerPredicate;
        private readonly AwnService m_ClientPredicate;
        private volatile bool m_RolePredicate;
        private Thread wrapperPredicate;

        /// <summary>
        /// Starts writing the queue to the stream on its own thread at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ClassSchemaWatcher(AwnService client, Stream collection, StatePredicate worker, AwnDebug system)
        {
            m_ClientPredicate = client;
            _CollectionPredicate = collection;
            _WorkerPredicate = worker;
            _SystemPredicate = system;
            ForgotPredicate(true);
            UpdatePredicate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool RegisterPredicate() => m_RolePredicate;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ForgotPredicate(bool _Enable)
        {
            // No-op when the state is unchanged, so a repeated stop does not signal or join twice.
            if (m_RolePredicate == _Enable)
                return;

            m_RolePredicate = _Enable;
            if (_Enable)
                return;

            try
            {
                // Wakes the worker only when nothing is queued; with items left the loop keeps
                // draining and exits on its own once the flag is off.
                if (_WorkerPredicate.CheckPredicate() == 0)
                    _WorkerPredicate.CustomizePredicate();
            }
            catch (Exception exc)
            {
                _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(7646) + wrapperPredicate?.Name + ExceptionPoolDef.VisitTag(7658) + exc.Message);
            }

            // Waits at most 500 ms for the worker, so a stop never hangs on a stuck write. When
            // the worker itself calls this from its finally block, it joins its own thread and
            // simply times out.
            wrapperPredicate?.Join(500);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalcPredicate()
        {
            // Thread is Running
            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(8446) + wrapperPredicate?.Name);
            IAwnObject _Self = null;

            try
            {
                // Stop the Watcher if everyting else is sent.
                while (RegisterPredicate() || _WorkerPredicate.CheckPredicate() > 0)
                {
                    // A non-null item left over from a caught exception is retried instead of
                    // fetching a new one.
                    if (_Self == null)
                        _Self = _WorkerPredicate.LoginPredicate(); // Gets Item. Waits for Item


                    if (_Self != null)
                    {
                        try
                        {
                            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(9878) + _Self);
                            // When the stream cannot write, the item is still cleared below and
                            // thereby dropped.
                            if (_CollectionPredicate.CanWrite) // we can use it. otherwise we drop everything
                            {
                                _Self.SaveToStream(_CollectionPredicate,true);
                                _CollectionPredicate.Flush(); // Punching it !

                            }

                            // [ENQ-2816/BreakIntf] Remote company sign-out
                            if (_Self is RulesItemListener Brief)
                                if ((Brief.ChangeTag() == AwnAction.Logoff && m_ClientPredicate.DisableOnLogout)
                                    || (Brief.ChangeTag() == AwnAction.Announce && m_ClientPredicate.IsDisconnected()))
                                {
                                    _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(9898));

                                    // Make current Consumer (ConsumerThread) redundant
                                    m_RolePredicate = false;
                                    m_ClientPredicate.Active = false;
                                }

                            _Self = null;


                        }
                        catch (SocketException exc)
                        {
                            // While the watcher runs the item stays set, so the next pass retries
                            // the same write after a pause; a stopped watcher drops it.
                            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(9964) + exc.Message);
                            if (!RegisterPredicate())
                                _Self = null;
                            else
                                Thread.Sleep(m_PausePredicate);
                        }
                        catch (IOException exc)
                        {
                            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(7812) + exc.Message);
                            // While IsDisconnected is false and the watcher runs, the item is kept and
                            // retried on the next pass, after a pause.
                            if (m_ClientPredicate.IsDisconnected() || !RegisterPredicate())
                            {
                                // Make current Consumer (ConsumerThread) redundant
                                m_RolePredicate = false;
                                m_ClientPredicate.Active = false;
                                _Self = null;
                            }
                            else
                                Thread.Sleep(m_PausePredicate);

                        }
                        catch (NotSupportedException exc)
                        {
                            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10000) + exc.Message);
                            // The stream cannot do this operation, so the watcher stops and the
                            // item is dropped.
                            ForgotPredicate(false);
                            _Self = null;
                        }
                        catch (Exception exc)
                        {
                            _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10048) + exc.Message);
                            if (m_ClientPredicate.IsDisconnected() || !RegisterPredicate())
                            {
                                // Make current Consumer (ConsumerThread) redundant
                                m_RolePredicate = false;
                                m_ClientPredicate.Active = false;
                                _Self = null;
                            }
                            else
                                Thread.Sleep(m_PausePredicate);
                        }

                    }

                }


            }
            catch (ThreadAbortException exc)
            {
                _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10074) + exc);
                // Make current Consumer (ConsumerThread) redundant
                m_RolePredicate = false;

            }
            catch (ObjectDisposedException exc)
            {
                _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(8522) + exc);
                // The finally block still runs: it closes the stream and stops the watcher.
                return; // exit Stream-Waiting

            }
            catch (Exception exc)
            {
                _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10048) + exc.Message);
            }
            finally
            {
                try
                {
                    // Always closes the stream when the worker ends, on any exit path.
                    _CollectionPredicate.Close();
                    _CollectionPredicate.Dispose();
                    _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10122));

                }
                catch (IOException exc)
                {
                    _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(10180) + exc.Message);
                }
                catch (ObjectDisposedException exc)
                {
                    _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(8522) + exc.Message);
                }

                _SystemPredicate.WriteLine(ExceptionPoolDef.VisitTag(8576));

                // Marks the watcher stopped so callers see the session as ended.
                ForgotPredicate(false);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdatePredicate()
        {
            // Background thread so it never keeps the process alive.
            wrapperPredicate = new Thread(CalcPredicate)
            {
                Name = ExceptionPoolDef.VisitTag(10210) + m_ClientPredicate.DId + ExceptionPoolDef.VisitTag(3302) + m_ClientPredicate.DLoc,
                IsBackground = true
            };
            wrapperPredicate.Start();
        }
    }
}
