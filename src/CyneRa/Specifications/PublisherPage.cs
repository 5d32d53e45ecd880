using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;

using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio.Interfaces;

using PelleRio.Net.Items;

namespace CyneRa.Specifications
{
    /// <summary>
    /// Reads headers from one connection stream on a background thread and dispatches each message
    /// by header id. Running state is kept in a volatile flag so other threads can stop the loop.
    /// </summary>
    sealed class PublisherPage
    {
        readonly AwnDebug serializerPage;

        readonly Stream m_ConnectionPage;
        readonly AwnService m_InitializerPage;

        volatile bool _ProxyPage;

        AwnHeader _RegistryPage;
        AwnMessage clientPage;
        AwnReady m_ProccesorPage;
        bool _ParamsPage;

        Stream _QueuePage;
        AwnSend m_FieldPage;
        Thread _InvocationPage;

        /// <summary>
        /// Starts reading the stream on its own thread at once.
        /// </summary>
        internal PublisherPage(AwnService initializer, Stream connection, AwnDebug serializer)
        {
            m_InitializerPage = initializer;
            m_ConnectionPage = connection;
            serializerPage = serializer;
            MovePage(true);
            AwakePage();
        }

        internal bool TestPage()
        {
            return _ProxyPage;
        }

        /// <summary>
        /// Sets the running flag. Stopping closes the stream first, so a read blocked on it fails
        /// and the loop can end, then waits at most 500 ms for the reader thread. Repeating the
        /// current state does nothing.
        /// </summary>
        internal void MovePage(bool e)
        {
            if (_ProxyPage == e)
            {
                return;
            }

            _ProxyPage = e;

            if (e)
            {
                return;
            }

            try
            {
                m_ConnectionPage.Close();
            } catch(Exception f)
            {
                serializerPage.WriteLine(Resource.PublisherControllerThreadJoin + _InvocationPage.Name + Resource.Exception + f.Message);
            }
            // Join is bounded so a thread that won't exit can't hang the caller. When called from
            // the reader thread itself it just waits out the timeout.
            _InvocationPage.Join(500);
        }

        /// <summary>
        /// Finishes a buffered file transfer: closes the buffer, hands the send to the service, and
        /// always clears the pending-file flag so later sequence headers are not treated as file
        /// chunks.
        /// </summary>
        void LoginMapping()
        {
            try
            {
                if (_QueuePage != null)
                {
                    _QueuePage.Close();
                    
                    _QueuePage.Dispose();
                }

                // In memory mode the closed MemoryStream is wrapped as the data. This relies on
                // the buffer having been created as a MemoryStream in memory mode.
                if (m_InitializerPage.UseMemory)
                {
                    m_FieldPage.Data = new AwnMemory((MemoryStream)_QueuePage);
                }
            }
            catch (IOException e)
            {
                serializerPage.WriteLine(Resource.PublisherControllerLogicErrorHandlerMSGHandleMessage + e.Message);
            }
            finally
            {
                _ParamsPage = false;
            }

            // Runs even after an IOException, so the send is still delivered with whatever data
            // was set.
            m_InitializerPage.InitPage(m_FieldPage);
        }

        string ForgotMapping()
        {
            return Resource.PublisherControllerHandleMSGCreateTempFileName + Guid.NewGuid().ToString() + Resource.NewResponseTextFileExt;
        }

        void StopMapping(EndOfStreamException e)
        {
            serializerPage.WriteLine(Resource.PublisherControllerLogicEndOfStreamErrorHandlerMSG + e.Message);
            MovePage(false);

            m_InitializerPage?.EnablePage();
        }

        /// <summary>
        /// Recovery is requested only if the loop was running before this error. That keeps a close
        /// made during a deliberate stop from starting a second recovery.
        /// </summary>
        void CreateMapping(IOException e)
        {
            serializerPage.WriteLine(Resource.PublisherControllerHandleMSGIOExceptionHandler + e.Message + Resource.PublisherControllerHandleMSGInnerException + (e.InnerException != null ? e.InnerException.Message : string.Empty));
            bool running = TestPage();
            MovePage(false);
            if (m_InitializerPage != null && running)
            {
                m_InitializerPage.EnablePage();
            }
        }

        void PatchMapping(NotSupportedException e)
        {
            serializerPage.WriteLine(Resource.PublisherControllerHandleSNDIODeviceExceptionHandlerMSG + e.Message);
            MovePage(false);

            m_InitializerPage?.EnablePage();
        }

        void SetMapping(SocketException e)
        {
            serializerPage.WriteLine(Resource.PublisherControllerLogicSocketErrorHandlerMSG + e.Message);
            MovePage(false);

            m_InitializerPage?.EnablePage();
        }

        void RevertMapping()
        {
            AwnHeaderId tokenHeaderId;

            switch (tokenHeaderId = _RegistryPage.Id)
            {
                // Sequence chunks are handled only while a file transfer is pending. Otherwise
                // the chunk is read and dropped, so the stream stays in step.
                case AwnHeaderId.SeqId when _ParamsPage:
                    ConnectPage();
                    break;

                case AwnHeaderId.SeqId:
                    serializerPage.WriteLine(Resource.ExceptionPublisherControllerHandleMessageUnsupportedHeaderIDMessage + _RegistryPage?.ToString());
                    new StrategyCollectionItem { Header = _RegistryPage }.LoadFromStream(m_ConnectionPage, false);
                    break;

                case AwnHeaderId.SendId:
                    PublishPage();
                    break;

                case AwnHeaderId.MessageId:
                    SortPage();
                    break;

                // The length of an unknown message is not known, so its body cannot be skipped:
                // reading stops as after a header that could not be read.
                default:
                    serializerPage.WriteLine(Resource.ExceptionPublisherControllerHandleMessageUnsupportedHeaderIDMessage + _RegistryPage?.ToString());
                    _ProxyPage = false;
                    m_InitializerPage?.EnablePage();
                    break;
            }
        }

        /// <summary>
        /// Routes a received send by its reference id. Echo and TimeSync are answered and finished
        /// here. The listed data references go on to the data-type check. Any other reference is
        /// dropped silently.
        /// </summary>
        void DefinePage()
        {
            AwnReferenceId tokenReferenceId;

            switch (tokenReferenceId = m_FieldPage.Reference.Id)
            {
                case AwnReferenceId.Install:
                case AwnReferenceId.Config:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Remote:
                case AwnReferenceId.LiveStream:
                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Order:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Customer:
                    break;

                case AwnReferenceId.Echo:
                    // An echo request is returned to the sender with its operation changed to
                    // Delete. An incoming echo already marked Delete counts as the reply and is
                    // passed to the service.
                    if (m_FieldPage.Operation != AwnOperation.Delete)
                    {
                        try
                        {
                            m_FieldPage.Operation = AwnOperation.Delete;
                            AssetPage(m_FieldPage);
                        }
                        catch (AwnIllegalOperationException e)
                        {
                            serializerPage.WriteLine(Resource.PublisherControllerHandleEchoErrorHandlerMSG + e.Message);
                        }
                        catch (AwnIllegalNumberException e)
                        {
                            serializerPage.WriteLine(Resource.PublisherControllerHandleEchoErrorHandlerMSG + e.Message);
                        }
                    }
                    else
                    {
                        FillPage();
                    }
                    return;

                case AwnReferenceId.TimeSync:
                    CustomizePage();
                    FillPage();
                    return;

                default:
                    return;
            }

            // File data starts a chunked transfer. Any other data type is complete and is
            // delivered at once.
            switch (m_FieldPage.PostPage())
            {
                case AwnDataType.File:
                    PreparePage();
                    return;

                default:
                    FillPage();
                    return;
            }
        }

        /// <summary>
        /// Reads one sequence chunk and appends it to the buffer. The last chunk, flagged No, ends
        /// the transfer. Any other chunk is acknowledged with a ready notice so the sender sends
        /// the next one.
        /// </summary>
        void ConnectPage()
        {
            StrategyCollectionItem tokenData = new StrategyCollectionItem
            {
                Header = _RegistryPage
            };

            try
            {
                if (tokenData.LoadFromStream(m_ConnectionPage, false))
                {
                    serializerPage.WriteLine(Resource.PublisherControllerHandleSSJLDataThrowUnsupportedDataException + tokenData);
                }
                else
                {
                    // A chunk that could not be read in full leaves the stream position unknown,
                    // so it is neither kept nor answered: reading stops and the service is told.
                    serializerPage.WriteLine(Resource.PublisherControllerHandleSSJLError + tokenData, true);
                    _ProxyPage = false;
                    m_InitializerPage?.EnablePage();
                    return;
                }

                // A null buffer means creating the temp file failed. Chunks are still read so the
                // stream stays in step, but they are discarded.
                if (_QueuePage != null)
                {
                    tokenData.ConnectMapping(_QueuePage);
                    _QueuePage.Flush();
                }

                if (tokenData.AssetMapping() == StrategyCollectionItem.DtcIsolationLevel.No)
                {
                    LoginMapping();
                }
                else
                {
                    CalculatePage();
                }
            }
            catch (SocketException e)
            {
                SetMapping(e);
            }
            catch (EndOfStreamException e)
            {
                StopMapping(e);
            }
            catch (IOException e)
            {
                CreateMapping(e);
            }
            catch (AwnIllegalNumberException e)
            {
                serializerPage.WriteLine(Resource.PublisherControllerLogicAwnIllegalNumberErrorHandlerMSGSTA + e.Message);
            }
            catch (NotSupportedException e)
            {
                PatchMapping(e);
            }
        }

        void SortPage()
        {
            clientPage = new AwnMessage
            {
                Header = _RegistryPage
            };

            try
            {
                clientPage.LoadFromStream(m_ConnectionPage, false);

                InstantiatePage();
            }
            catch (SocketException e)
            {
                SetMapping(e);
            }
            catch (EndOfStreamException e)
            {
                StopMapping(e);
            }
            catch (IOException e)
            {
                CreateMapping(e);
            }
            catch (NotSupportedException e)
            {
                PatchMapping(e);
            }
        }

        void PublishPage()
        {
            m_FieldPage = new AwnSend
            {
                Header = _RegistryPage
            };

            try
            {
                m_FieldPage.LoadFromStream(m_ConnectionPage, false);

                DefinePage();
            }
            catch (SocketException e)
            {
                SetMapping(e);
            }
            catch (EndOfStreamException e)
            {
                StopMapping(e);
            }
            catch (IOException e)
            {
                CreateMapping(e);
            }
            catch (AwnIllegalNumberException e)
            {
                serializerPage.WriteLine(Resource.PublisherControllerLogicAwnIllegalNumberErrorHandlerMSGErrorReferenceId + e.Message);
            }
            catch (NotSupportedException e)
            {
                PatchMapping(e);
            }
        }

        /// <summary>
        /// Reader thread body: one header per pass, then its payload. Errors inside a pass are
        /// handled there and the loop keeps going until the flag is cleared. Exiting always closes
        /// the stream and clears the flag.
        /// </summary>
        void PushPage()
        {
            serializerPage.WriteLine(Resource.PublisherControllerEndPointMessageLoop + _InvocationPage.Name);

            try
            {
                while (TestPage())
                {
                    _RegistryPage = new AwnHeader();

                    try
                    {
                        serializerPage.WriteLine(Resource.PublisherControllerRefreshHeader);

                        // A header that fails to parse leaves the stream position unknown, so
                        // reading stops and the service is told to recover.
                        if (!_RegistryPage.LoadFromStream(m_ConnectionPage))
                        {
                            _ProxyPage = false;
                            serializerPage.WriteLine(Resource.PublisherControllerLiveStreamRefreshHeaderErrorParsingHeader);
                            m_InitializerPage?.EnablePage();
                        }
                        else
                        {
                            serializerPage.WriteLine(Resource.PublisherControllerCaseMessageContent + _RegistryPage?.ToString() + Resource.PublisherControllerCaseMessageMessage);
                            RevertMapping();
                        }
                    }
                    catch (SocketException e)
                    {
                        SetMapping(e);
                    }
                    catch (EndOfStreamException e)
                    {
                        StopMapping(e);
                    }
                    catch (IOException e)
                    {
                        CreateMapping(e);
                    }
                    catch (NotSupportedException e)
                    {
                        PatchMapping(e);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                serializerPage.WriteLine(e.Message + Resource.BaseDescriptionStreamExceptionMessage + (string)e.ExceptionState);
                // Cancels the abort so the finally block can run its cleanup and the thread can
                // end normally.
                Thread.ResetAbort();
                _ProxyPage = false;
            }
            catch (ObjectDisposedException e)
            {
                serializerPage.WriteLine(e.Message);
            }
            finally
            {
                try
                {
                    m_ConnectionPage.Close();
                    serializerPage.WriteLine(Resource.NetTransportProtocolSocketClosed);
                    // A transfer still pending when reading ends releases its buffer and temp file.
                    if (_ParamsPage)
                        _QueuePage?.Dispose();
                }
                catch (IOException e)
                {
                    serializerPage.WriteLine(Resource.PublisherControllerHandleMSGIOExceptionHandler + e.Message);
                }
                catch (ObjectDisposedException e)
                {
                    serializerPage.WriteLine(Resource.PublisherControllerCloseStreamErrorHandlerMSG + e.Message);
                }
                serializerPage.WriteLine(Resource.PublisherControllerEndPointMessageLoopExited);

                MovePage(false);
            }
        }

        /// <summary>
        /// The ready notice is built once and reused. Only its header time is refreshed before each
        /// send.
        /// </summary>
        void CalculatePage()
        {
            if (m_ProccesorPage == null)
            {
                m_ProccesorPage = new AwnReady(m_InitializerPage.InstantiateCustomer())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            m_ProccesorPage.Header.Time = new AwnDateTime(DateTime.Now);
            AssetPage(m_ProccesorPage);
        }

        void AssetPage(IAwnObject e)
        {
            e.SaveToStream(m_ConnectionPage, true);
            m_ConnectionPage.Flush();
        }

        void CustomizePage()
        {
            serializerPage.WriteLine(Resource.PublisherControllerHandleDTDataChangeDateTime);
        }

        /// <summary>
        /// Marks a file transfer as pending and acknowledges it before opening the buffer, so the
        /// sender may begin sending chunks right away.
        /// </summary>
        void PreparePage()
        {
            _ParamsPage = true;
            CalculatePage();

            try
            {
                if (!m_InitializerPage.UseMemory)
                {
                    // Falls back to the system temp path when the configured directory is empty or
                    // missing. The fallback is written back into the service setting.
                    if (string.IsNullOrEmpty(m_InitializerPage.TempDir) || !Directory.Exists(m_InitializerPage.TempDir))
                    {
                        m_InitializerPage.TempDir = Path.GetTempPath();
                    }
                    // File names come from a new Guid, so concurrent transfers never share a temp
                    // file.
                    string tempfullpath = m_InitializerPage.TempDir + Path.DirectorySeparatorChar + ForgotMapping();
                    FileStream fs = new FileStream(tempfullpath, FileMode.Create);
                    _QueuePage = new BufferedStream(fs);
                    (m_FieldPage.Data as AwnFile).FileName = tempfullpath;

                    serializerPage.WriteLine(Resource.PublisherControllerHandleLiveStreamDateFilePath + tempfullpath);
                }
                else
                {
                    // Starts at 8 KB capacity. The stream grows as chunks arrive.
                    _QueuePage = new MemoryStream(8192);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // On failure (the folder may also refuse access) the buffer is cleared. Later
                // chunks are then read and dropped, and completion passes no buffered data on.
                serializerPage.WriteLine(e.Message);
                _QueuePage?.Dispose();
                _QueuePage = null;
            }
        }

        void AwakePage()
        {
            // A background thread, so an open connection does not keep the process alive. The name
            // carries the DId and DLoc values for log lines.
            _InvocationPage = new Thread(PushPage)
            {
                Name = Resource.PublisherControllerThreadName + m_InitializerPage.DId + Resource.AtSign + m_InitializerPage.DLoc,
                IsBackground = true
            };
            _InvocationPage.Start();
        }

        void FillPage()
        {
            m_InitializerPage.InitPage(m_FieldPage);
        }

        void InstantiatePage()
        {
            m_InitializerPage.ResolvePage(clientPage);
        }
    }
}
