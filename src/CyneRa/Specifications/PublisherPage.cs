/*
 * Reads a framed record stream on a background thread and passes decoded sends and messages to an
 * AwnService. The constructor starts the thread at once. Listen loops reading an AwnHeader and
 * dispatching on its id through ProcessHeader: message records go straight to the service, and
 * send records go through ProcessSend. ProcessSend answers echoes itself, and for file-typed sends
 * it opens a buffer that later sequence chunks fill through LoadRecord until StoreContent hands
 * the send over. m_Header, m_Send and the buffer state are used only by the listener thread, while
 * SetProcessing may also be called from outside to stop it.
 */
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
    /// Holds one connection's read state. Most fields describe the record currently being read, so
    /// they are valid only between a header read and its handling on the listener thread.
    /// </summary>
    sealed class PublisherPage
    {
        /// <summary>
        /// Sink for every diagnostic line written by the reader, including exceptions that are
        /// swallowed.
        /// </summary>
        readonly AwnDebug m_Debug;

        /// <summary>
        /// Connection stream that records are read from and replies (ready notices, echo answers)
        /// are written to.
        /// </summary>
        readonly Stream m_Stream;
        readonly AwnService m_Service;

        /// <summary>
        /// Volatile because the listener thread polls it in Listen while SetProcessing can clear it
        /// from another thread.
        /// </summary>
        volatile bool m_Processing;

        /// <summary>
        /// Header of the record being read; replaced each loop pass and copied into the record
        /// object built for its body.
        /// </summary>
        AwnHeader m_Header;
        AwnMessage m_Message;
        AwnReady m_Ready;
        /// <summary>
        /// True from PrepareStorage until StoreContent, meaning a file transfer is pending and
        /// sequence chunks belong to m_Send.
        /// </summary>
        bool m_ReceivingData;

        /// <summary>
        /// Buffer for a pending transfer: a BufferedStream over a temp file, a MemoryStream, or
        /// null when opening storage failed.
        /// </summary>
        Stream m_DataStream;
        /// <summary>
        /// The last send read; it keeps the pending transfer's target until StoreContent hands it
        /// over.
        /// </summary>
        AwnSend m_Send;
        Thread m_Thread;

        /// <summary>
        /// Starts reading the stream on its own thread at once.
        /// </summary>
        internal PublisherPage(AwnService service, Stream stream, AwnDebug debug)
        {
            m_Service = service;
            m_Stream = stream;
            m_Debug = debug;
            SetProcessing(true);
            StartThread();
        }

        /// <summary>
        /// Read by the Listen loop before each header.
        /// </summary>
        internal bool IsProcessing()
        {
            return m_Processing;
        }

        internal void SetProcessing(bool value)
        {
            // Repeated calls are no-ops, so the close and join below run at most once per stop.
            if (m_Processing == value)
            {
                return;
            }

            m_Processing = value;

            // Setting true only raises the flag; the thread is started separately.
            if (value)
            {
                return;
            }

            try
            {
                // Closing the stream makes a read that is blocked on the listener thread throw, so
                // Listen can leave its loop.
                m_Stream.Close();
            } catch(Exception f)
            {
                m_Debug.WriteLine(Resource.PublisherControllerThreadJoin + m_Thread.Name + Resource.Exception + f.Message);
            }
            // Waits at most 500 ms, so the caller is not held indefinitely if the thread does not
            // end.
            m_Thread.Join(500);
        }

        /// <summary>
        /// Ends a transfer after its last chunk: closes the buffer, attaches in-memory data to the
        /// send, and passes the send to the service.
        /// </summary>
        void StoreContent()
        {
            try
            {
                if (m_DataStream != null)
                {
                    // Closing the buffered file stream writes out any bytes still held in its
                    // buffer.
                    m_DataStream.Close();
                    
                    m_DataStream.Dispose();
                }

                if (m_Service.UseMemory)
                {
                    // In memory mode the send's data wraps the closed MemoryStream; in file mode
                    // the send already carries the temp file name set by PrepareStorage.
                    m_Send.Data = new AwnMemory((MemoryStream)m_DataStream);
                }
            }
            catch (IOException e)
            {
                m_Debug.WriteLine(Resource.PublisherControllerLogicErrorHandlerMSGHandleMessage + e.Message);
            }
            finally
            {
                // Cleared even after an IOException, so later sequence chunks are treated as
                // unexpected rather than appended.
                m_ReceivingData = false;
            }

            // Runs after the try block, so the service receives the send even if closing the
            // buffer failed.
            m_Service.OnSendReceived(m_Send);
        }

        string CreateTempFileName()
        {
            // A fresh GUID each call keeps temp files from different transfers apart.
            return Resource.PublisherControllerHandleMSGCreateTempFileName + Guid.NewGuid().ToString() + Resource.NewResponseTextFileExt;
        }

        void HandleEndOfStream(EndOfStreamException e)
        {
            m_Debug.WriteLine(Resource.PublisherControllerLogicEndOfStreamErrorHandlerMSG + e.Message);
            SetProcessing(false);

            m_Service?.OnLinkLost();
        }

        void HandleIOException(IOException e)
        {
            // The inner exception's message is appended only when there is one.
            m_Debug.WriteLine(Resource.PublisherControllerHandleMSGIOExceptionHandler + e.Message + Resource.PublisherControllerHandleMSGInnerException + (e.InnerException != null ? e.InnerException.Message : string.Empty));
            // Captured before stopping so OnLinkLost fires only if this call is the one that ended
            // processing, not after an earlier stop.
            bool running = IsProcessing();
            SetProcessing(false);
            if (m_Service != null && running)
            {
                m_Service.OnLinkLost();
            }
        }

        void HandleNotSupportedException(NotSupportedException e)
        {
            m_Debug.WriteLine(Resource.PublisherControllerHandleSNDIODeviceExceptionHandlerMSG + e.Message);
            SetProcessing(false);

            m_Service?.OnLinkLost();
        }

        void HandleSocketException(SocketException e)
        {
            m_Debug.WriteLine(Resource.PublisherControllerLogicSocketErrorHandlerMSG + e.Message);
            SetProcessing(false);

            m_Service?.OnLinkLost();
        }

        /// <summary>
        /// Reads the body that follows m_Header and routes it. Each case must consume the whole
        /// body so the next header read starts in the right place.
        /// </summary>
        void ProcessHeader()
        {
            switch (m_Header.Id)
            {
                // Sequence chunks are handled only while a file transfer is pending. Otherwise
                // the chunk is read and dropped, so the stream stays in step.
                case AwnHeaderId.SeqId when m_ReceivingData:
                    LoadRecord();
                    break;

                case AwnHeaderId.SeqId:
                    m_Debug.WriteLine(Resource.ExceptionPublisherControllerHandleMessageUnsupportedHeaderIDMessage + m_Header?.ToString());
                    // Reading the chunk with no target keeps the stream aligned; its content is
                    // discarded.
                    new StrategyCollectionItem { Header = m_Header }.LoadFromStream(m_Stream, false);
                    break;

                case AwnHeaderId.SendId:
                    LoadSend();
                    break;

                case AwnHeaderId.MessageId:
                    LoadMessage();
                    break;

                // The length of an unknown message is not known, so its body cannot be skipped:
                // reading stops as after a header that could not be read.
                default:
                    m_Debug.WriteLine(Resource.ExceptionPublisherControllerHandleMessageUnsupportedHeaderIDMessage + m_Header?.ToString());
                    // Set directly, so the loop ends after this record; the stream is then closed
                    // in Listen's finally block.
                    m_Processing = false;
                    m_Service?.OnLinkLost();
                    break;
            }
        }

        /// <summary>
        /// Decides what to do with a freshly read send. Only the listed reference ids reach the
        /// data-type check; any other id is dropped silently.
        /// </summary>
        void ProcessSend()
        {
            switch (m_Send.Reference.Id)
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
                    // Leaves the first switch so the data type decides between buffering and
                    // immediate hand-over.
                    break;

                case AwnReferenceId.Echo:
                    // An echo that does not already carry Delete is answered by sending it back
                    // with Delete; one that already does is passed to the service. Either way it
                    // skips the data-type check.
                    if (m_Send.Operation != AwnOperation.Delete)
                    {
                        try
                        {
                            m_Send.Operation = AwnOperation.Delete;
                            // Write errors other than the two caught below surface in LoadSend's
                            // handlers.
                            Write(m_Send);
                        }
                        catch (AwnIllegalOperationException e)
                        {
                            m_Debug.WriteLine(Resource.PublisherControllerHandleEchoErrorHandlerMSG + e.Message);
                        }
                        catch (AwnIllegalNumberException e)
                        {
                            m_Debug.WriteLine(Resource.PublisherControllerHandleEchoErrorHandlerMSG + e.Message);
                        }
                    }
                    else
                    {
                        HandOverSend();
                    }
                    return;

                // Time sync sends are logged and then handed over without buffering.
                case AwnReferenceId.TimeSync:
                    LogResponseTime();
                    HandOverSend();
                    return;

                default:
                    return;
            }

            switch (m_Send.GetDataType())
            {
                // A file-typed send is held back until its chunks arrive; PrepareStorage also
                // sends the first ready notice.
                case AwnDataType.File:
                    PrepareStorage();
                    return;

                default:
                    HandOverSend();
                    return;
            }
        }

        /// <summary>
        /// Reads one sequence chunk and appends it to the buffer. The last chunk, flagged No, ends
        /// the transfer. Any other chunk is acknowledged with a ready notice so the sender sends
        /// the next one.
        /// </summary>
        void LoadRecord()
        {
            StrategyCollectionItem record = new StrategyCollectionItem
            {
                Header = m_Header
            };

            try
            {
                // A successful read is logged as well.
                if (record.LoadFromStream(m_Stream, false))
                {
                    m_Debug.WriteLine(Resource.PublisherControllerHandleSSJLDataThrowUnsupportedDataException + record);
                }
                else
                {
                    // A chunk that could not be read in full leaves the stream position unknown,
                    // so it is neither kept nor answered: reading stops and the service is told.
                    m_Debug.WriteLine(Resource.PublisherControllerHandleSSJLError + record, true);
                    m_Processing = false;
                    m_Service?.OnLinkLost();
                    return;
                }

                // With no buffer (storage failed to open) the chunk is dropped but still
                // acknowledged below.
                if (m_DataStream != null)
                {
                    record.WriteData(m_DataStream);
                    m_DataStream.Flush();
                }

                // Example: a transfer of three chunks gets two ready notices, one after each of
                // the first two chunks, then StoreContent runs on the third.
                if (record.GetMoreFollows() == StrategyCollectionItem.DtcIsolationLevel.No)
                {
                    StoreContent();
                }
                else
                {
                    SendReady();
                }
            }
            catch (SocketException e)
            {
                HandleSocketException(e);
            }
            catch (EndOfStreamException e)
            {
                HandleEndOfStream(e);
            }
            catch (IOException e)
            {
                HandleIOException(e);
            }
            catch (AwnIllegalNumberException e)
            {
                // A bad number only drops this chunk; reading continues with the next header.
                m_Debug.WriteLine(Resource.PublisherControllerLogicAwnIllegalNumberErrorHandlerMSGSTA + e.Message);
            }
            catch (NotSupportedException e)
            {
                HandleNotSupportedException(e);
            }
        }

        /// <summary>
        /// Reads a message body and passes it straight to the service; read failures stop
        /// processing through the shared handlers.
        /// </summary>
        void LoadMessage()
        {
            m_Message = new AwnMessage
            {
                Header = m_Header
            };

            try
            {
                m_Message.LoadFromStream(m_Stream, false);

                HandOverMessage();
            }
            catch (SocketException e)
            {
                HandleSocketException(e);
            }
            catch (EndOfStreamException e)
            {
                HandleEndOfStream(e);
            }
            catch (IOException e)
            {
                HandleIOException(e);
            }
            catch (NotSupportedException e)
            {
                HandleNotSupportedException(e);
            }
        }

        /// <summary>
        /// Reads a send body and processes it. ProcessSend runs inside this try, so errors from the
        /// echo reply or storage setup end up in these handlers.
        /// </summary>
        void LoadSend()
        {
            m_Send = new AwnSend
            {
                Header = m_Header
            };

            try
            {
                m_Send.LoadFromStream(m_Stream, false);

                ProcessSend();
            }
            catch (SocketException e)
            {
                HandleSocketException(e);
            }
            catch (EndOfStreamException e)
            {
                HandleEndOfStream(e);
            }
            catch (IOException e)
            {
                HandleIOException(e);
            }
            catch (AwnIllegalNumberException e)
            {
                // As with chunks, an illegal number drops only this send and the loop keeps going.
                m_Debug.WriteLine(Resource.PublisherControllerLogicAwnIllegalNumberErrorHandlerMSGErrorReferenceId + e.Message);
            }
            catch (NotSupportedException e)
            {
                HandleNotSupportedException(e);
            }
        }

        /// <summary>
        /// Thread body: reads and dispatches one record per pass until processing is cleared by a
        /// failed header read, an unknown header, or an exception handler.
        /// </summary>
        void Listen()
        {
            m_Debug.WriteLine(Resource.PublisherControllerEndPointMessageLoop + m_Thread.Name);

            try
            {
                while (IsProcessing())
                {
                    m_Header = new AwnHeader();

                    try
                    {
                        m_Debug.WriteLine(Resource.PublisherControllerRefreshHeader);

                        // A header that cannot be parsed ends the loop, since the length of what
                        // follows is unknown.
                        if (!m_Header.LoadFromStream(m_Stream))
                        {
                            m_Processing = false;
                            m_Debug.WriteLine(Resource.PublisherControllerLiveStreamRefreshHeaderErrorParsingHeader);
                            m_Service?.OnLinkLost();
                        }
                        else
                        {
                            m_Debug.WriteLine(Resource.PublisherControllerCaseMessageContent + m_Header?.ToString() + Resource.PublisherControllerCaseMessageMessage);
                            ProcessHeader();
                        }
                    }
                    catch (SocketException e)
                    {
                        HandleSocketException(e);
                    }
                    catch (EndOfStreamException e)
                    {
                        HandleEndOfStream(e);
                    }
                    catch (IOException e)
                    {
                        HandleIOException(e);
                    }
                    catch (NotSupportedException e)
                    {
                        HandleNotSupportedException(e);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                m_Debug.WriteLine(e.Message + Resource.BaseDescriptionStreamExceptionMessage + (string)e.ExceptionState);
                // Cancels the pending abort so the finally block can close the stream and the
                // thread can return normally.
                Thread.ResetAbort();
                m_Processing = false;
            }
            catch (ObjectDisposedException e)
            {
                m_Debug.WriteLine(e.Message);
            }
            finally
            {
                try
                {
                    // Runs on every exit, so the connection is closed even when the loop ended
                    // only by clearing the flag.
                    m_Stream.Close();
                    m_Debug.WriteLine(Resource.NetTransportProtocolSocketClosed);
                    // A transfer still pending when reading ends releases its buffer and temp file.
                    if (m_ReceivingData)
                        m_DataStream?.Dispose();
                }
                catch (IOException e)
                {
                    m_Debug.WriteLine(Resource.PublisherControllerHandleMSGIOExceptionHandler + e.Message);
                }
                catch (ObjectDisposedException e)
                {
                    m_Debug.WriteLine(Resource.PublisherControllerCloseStreamErrorHandlerMSG + e.Message);
                }
                m_Debug.WriteLine(Resource.PublisherControllerEndPointMessageLoopExited);

                // If the flag was already cleared this returns at once; otherwise it stops
                // processing and waits on the thread.
                SetProcessing(false);
            }
        }

        /// <summary>
        /// Tells the sender to send the next chunk. The ready record is built once, with the
        /// service's token, and reused.
        /// </summary>
        void SendReady()
        {
            if (m_Ready == null)
            {
                m_Ready = new AwnReady(m_Service.ReadToken())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            // Each notice gets the current time in its header before it is written.
            m_Ready.Header.Time = new AwnDateTime(DateTime.Now);
            Write(m_Ready);
        }

        /// <summary>
        /// Writes one record and flushes, so the reply leaves any buffering at once rather than
        /// waiting for more output.
        /// </summary>
        void Write(IAwnObject record)
        {
            record.SaveToStream(m_Stream, true);
            m_Stream.Flush();
        }

        void LogResponseTime()
        {
            m_Debug.WriteLine(Resource.PublisherControllerHandleDTDataChangeDateTime);
        }

        /// <summary>
        /// Opens the buffer for a file transfer. The ready notice goes out first, so the sender
        /// starts sending chunks even if the buffer then fails to open.
        /// </summary>
        void PrepareStorage()
        {
            m_ReceivingData = true;
            SendReady();

            try
            {
                if (!m_Service.UseMemory)
                {
                    // A missing or empty temp folder falls back to the system temp path, which is
                    // also stored on the service for later transfers.
                    if (string.IsNullOrEmpty(m_Service.TempDir) || !Directory.Exists(m_Service.TempDir))
                    {
                        m_Service.TempDir = Path.GetTempPath();
                    }
                    // The full path joins the folder and the GUID-based name, and it is recorded
                    // on the send's file data so the service can find the file.
                    string path = m_Service.TempDir + Path.DirectorySeparatorChar + CreateTempFileName();
                    FileStream fs = new FileStream(path, FileMode.Create);
                    m_DataStream = new BufferedStream(fs);
                    (m_Send.Data as AwnFile).FileName = path;

                    m_Debug.WriteLine(Resource.PublisherControllerHandleLiveStreamDateFilePath + path);
                }
                else
                {
                    // The 8192-byte capacity is only a starting size; the MemoryStream grows as
                    // chunks are appended.
                    m_DataStream = new MemoryStream(8192);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // On failure (the folder may also refuse access) the buffer is cleared. Later
                // chunks are then read and dropped, and completion passes no buffered data on.
                m_Debug.WriteLine(e.Message);
                m_DataStream?.Dispose();
                m_DataStream = null;
            }
        }

        /// <summary>
        /// Runs Listen on its own thread, named from the service's DId and DLoc for the debug log.
        /// </summary>
        void StartThread()
        {
            m_Thread = new Thread(Listen)
            {
                Name = Resource.PublisherControllerThreadName + m_Service.DId + Resource.AtSign + m_Service.DLoc,
                IsBackground = true
            };
            m_Thread.Start();
        }

        /// <summary>
        /// Reports the current send to the service on the listener thread.
        /// </summary>
        void HandOverSend()
        {
            m_Service.OnSendReceived(m_Send);
        }

        /// <summary>
        /// Reports the message just read to the service on the listener thread.
        /// </summary>
        void HandOverMessage()
        {
            m_Service.OnMessageReceived(m_Message);
        }
    }
}
