/*
 * Reads framed objects from an input stream on a background thread and routes each one by the id
 * of the header that precedes it: messages are loaded and handed to the service, and sends are
 * loaded and handled by their reference id. File-carrying sends are followed by SeqId chunks,
 * which are written into a memory or temp-file target, with a ready object sent back before the
 * first chunk and after each chunk that is not the last. Replies go out through Send on the output
 * stream. Socket, end-of-stream, IO and not-supported failures all lead to handlers that stop the
 * loop and report link loss to the service.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Definitions;
using CyneRa.Shared;

namespace PelleRio.Net.Listeners
{
    internal sealed class ConfigurationPredicate
    {
        /// <summary>
        /// Fields shared by the worker thread running Run and by any thread that calls SetRunning.
        /// </summary>
        private readonly AwnDebug _debug;
        private readonly Stream _inputStream;
        private readonly Stream _outputStream;
        private readonly AwnService _service;
        /// <summary>
        /// Volatile because Run polls it on the worker thread while other threads may clear it
        /// through SetRunning.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Holds the message most recently loaded by ReceiveMessage, which ForwardMessage reads
        /// back.
        /// </summary>
        private AwnMessage _message;
        /// <summary>
        /// Built once by SendReady and then reused for every acknowledgement, with only its header
        /// time changed.
        /// </summary>
        private AwnReady _ready;
        private Thread _thread;
        internal bool IsRunning()
        {
            return _isRunning;
        }
        /// <summary>
        /// Does nothing when the value is unchanged, so repeated stop requests close the stream
        /// only once. Setting true only raises the flag. Setting false closes the input stream,
        /// which makes a blocked read on the worker fail and leave the loop, and then waits for the
        /// thread.
        /// </summary>
        internal void SetRunning(bool value)
        {
            if (_isRunning == value) return;
            _isRunning = value;
            if (value) return;
            try
            {
                _inputStream.Close();
            }
            catch (Exception ex)
            {
                _debug.WriteLine($">>> {_thread?.Name} Exception !!!\n>>> {ex.Message}");
            }
            if (_thread is not null)
            {
                // The wait is bounded at 500 ms, so a caller is not held indefinitely by a worker
                // that is slow to exit.
                _thread.Join(500);
            }
        }
        /// <summary>
        /// In memory mode the target is cast to MemoryStream and wrapped as the send's data before
        /// it is closed. In file mode, closing the BufferedStream flushes its remaining bytes into
        /// the temp file.
        /// </summary>
        private void CompleteTransfer(IAwnSend send, Stream target)
        {
            try
            {
                if (_service.UseMemory && target is not null)
                {
                    send.Data = new AwnMemory((MemoryStream)target);
                }
                target?.Close();
                target?.Dispose();
            }
            catch (IOException ex)
            {
                _debug.WriteLine(">>> IO Exception !!!\n>>> " + ex.Message);
            }
            // ReceiveFile forwards the send, even when closing the target failed.
        }
        private string CreateTempFileName()
        {
            // Yields a fixed prefix, a new GUID in its default 36-character form, and ".bin", so
            // each transfer gets its own file name.
            return "TMX-2100%" + Guid.NewGuid().ToString() + ".bin";
        }
        /// <summary>
        /// Unlike HandleIOException, this reports link loss on every call, whether or not the flag
        /// was already cleared.
        /// </summary>
        private void HandleEndOfStream(EndOfStreamException ex)
        {
            _debug.WriteLine(">>> End Of Stream Exception !!!\n>>> " + ex.Message);
            SetRunning(false);
            _service.OnLinkLost();
        }
        private void HandleIOException(IOException ex)
        {
            _debug.WriteLine(">>> IO Exception !!!\n>>> " + ex.Message + "\n>>> " + (ex.InnerException is not null ? ex.InnerException.Message : string.Empty));
            // The state is captured before SetRunning clears it, so OnLinkLost is called only
            // by the first failure path. A second IOException raised after shutdown began stays
            // silent.
            bool wasRunning = IsRunning();
            SetRunning(false);
            if (wasRunning)
            {
                _service.OnLinkLost();
            }
        }
        private void HandleNotSupported(NotSupportedException ex)
        {
            _debug.WriteLine(">>> Not Supported Exception !!!\n>>> " + ex.Message);
            SetRunning(false);
            _service.OnLinkLost();
        }
        private void HandleSocketException(SocketException ex)
        {
            _debug.WriteLine(">>> Socket Exception !!!\n>>> " + ex.Message);
            SetRunning(false);
            _service.OnLinkLost();
        }
        /// <summary>
        /// Only message and send headers carry a handled payload; any other id is logged and
        /// ignored.
        /// </summary>
        private void DispatchHeader(IAwnHeader header)
        {
            switch (header.Id)
            {
                case AwnHeaderId.MessageId:
                    ReceiveMessage(header);
                    break;
                case AwnHeaderId.SendId:
                    ReceiveSend(header);
                    break;
                default:
                    _debug.WriteLine(ExceptionPoolDef.VisitTag(7938) + header);
                    break;
            }
        }
        private void ProcessSend(AwnSend send)
        {
            // A send without a reference is dropped without being forwarded.
            if (send.Reference is null) return;
            switch (send.Reference.Id)
            {
                case AwnReferenceId.Echo:
                    // An echo that is already a Delete is passed on to the service; any other echo
                    // is answered instead of forwarded.
                    if (send.Operation == AwnOperation.Delete)
                    {
                        ForwardSend(send);
                    }
                    else
                    {
                        try
                        {
                            // The received send itself is changed to Delete and written back to
                            // the peer. Both exceptions are only logged, so a failed echo does not
                            // stop the loop.
                            send.Operation = AwnOperation.Delete;
                            Send(send);
                        }
                        catch (AwnIllegalOperationException ex)
                        {
                            _debug.WriteLine(">>> Illegal Operation Exception !!!\n>>> " + ex.Message);
                        }
                        catch (AwnIllegalNumberException ex)
                        {
                            _debug.WriteLine(">>> Illegal Operation Exception !!!\n>>> " + ex.Message);
                        }
                    }
                    break;
                case AwnReferenceId.TimeSync:
                    LogSwitchingPlate();
                    ForwardSend(send);
                    break;
                // Only for these references does a file or encrypted-file data type start a
                // chunked transfer; other reference ids fall through the switch and are dropped.
                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Customer:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Order:
                case AwnReferenceId.Config:
                case AwnReferenceId.Firmware:
                case AwnReferenceId.Parameters:
                case AwnReferenceId.Languages:
                case AwnReferenceId.Remote:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Install:
                    switch (send.GetDataType())
                    {
                        case AwnDataType.File:
                        case AwnDataType.EncryptedFile:
                            ReceiveFile(send);
                            break;
                        default:
                            ForwardSend(send);
                            break;
                    }
                    break;
            }
        }
        private void ReceiveFile(AwnSend send)
        {
            // OpenTargetStream sends the first ready before it creates the target, so the peer
            // starts sending chunks even if the target could not be opened.
            Stream target = OpenTargetStream(send.GetDataType() == AwnDataType.EncryptedFile, send);
            IAwnHeader header = ReadHeader();
            // Each chunk needs its own SeqId header. A missing header or a header of another id
            // ends the loop; a null target still reads its chunks and drops them. The send is
            // forwarded once, and a header of another id is handled after it.
            while (header is not null && header.Id == AwnHeaderId.SeqId && ReceiveSequence(header, send, target))
            {
                header = ReadHeader();
            }
            // A file target left open by a transfer that broke off is released; a memory target
            // stays readable as the send's data.
            if (!_service.UseMemory)
            {
                target?.Dispose();
            }
            ForwardSend(send);
            // A header of another id has already been read off the stream, so it is dispatched
            // here rather than lost.
            if (header is not null && header.Id != AwnHeaderId.SeqId)
            {
                DispatchHeader(header);
            }
        }
        /// <summary>
        /// Returns true only when a chunk was read and more are expected; every other outcome,
        /// including the final chunk and any caught exception, returns false and ends the loop in
        /// ReceiveFile.
        /// </summary>
        private bool ReceiveSequence(IAwnHeader header, IAwnSend send, Stream target)
        {
            Account account = new() { Header = header };
            try
            {
                // A chunk that could not be read in full leaves the stream out of step: it is not
                // written, and the link is treated as closed.
                if (account.LoadFromStream(_inputStream, false))
                {
                    _debug.WriteLine(">>> " + account);
                }
                else
                {
                    _debug.WriteLine(">>> Warning !!! " + account, true);
                    // The flag is cleared directly, as in ReadHeader, bypassing SetRunning; the
                    // Run loop ends on the flag, and its finally block closes the input stream.
                    _isRunning = false;
                    _service.OnLinkLost();
                    return false;
                }

                if (target is not null)
                {
                    // Each chunk is flushed as soon as it is written, so a broken transfer still
                    // leaves earlier chunks in the target.
                    account.MoveInstance(target);
                    target.Flush();
                }
                // A chunk whose count equals Account.MockPoolDef.Last marks the end of the
                // transfer.
                if (account.CountInstance() == Account.MockPoolDef.Last)
                {
                    CompleteTransfer(send, target);
                    // Returning false also ends the loop in ReceiveFile after any caught
                    // exception, so ForwardSend still runs once with whatever data was received.
                    return false;
                }
                else
                {
                    // Acknowledges the chunk so that the peer sends the next one.
                    SendReady();
                    return true;
                }
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
            }
            catch (EndOfStreamException ex)
            {
                HandleEndOfStream(ex);
            }
            catch (IOException ex)
            {
                HandleIOException(ex);
            }
            catch (AwnIllegalNumberException ex)
            {
                // An illegal number is only logged: the loop in ReceiveFile ends, but the link
                // stays running.
                _debug.WriteLine(">>> Illegal Number Exception !!!\n>>> " + ex.Message);
            }
            catch (NotSupportedException ex)
            {
                HandleNotSupported(ex);
            }
            return false;
        }
        private void ReceiveMessage(IAwnHeader header)
        {
            // Each message replaces the field's previous value; if loading throws, the new message
            // is stored but never forwarded.
            _message = new AwnMessage()
            {
                Header = header
            };
            try
            {
                _message.LoadFromStream(_inputStream, false);
                ForwardMessage();
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
            }
            catch (EndOfStreamException ex)
            {
                HandleEndOfStream(ex);
            }
            catch (IOException ex)
            {
                HandleIOException(ex);
            }
            catch (NotSupportedException ex)
            {
                HandleNotSupported(ex);
            }
        }
        /// <summary>
        /// Returns null after any failure. LoadFromStream returning false means no complete header
        /// arrived, and that is treated as a lost link.
        /// </summary>
        private IAwnHeader ReadHeader()
        {
            AwnHeader header = new();
            try
            {
                _debug.WriteLine("- Waiting for Header...");
                if (header.LoadFromStream(_inputStream))
                {
                    _debug.WriteLine(">>> " + header + " has been received.");
                    return header;
                }
                else
                {
                    _isRunning = false;
                    _debug.WriteLine("- Error while receiving Header.");
                    _service.OnLinkLost();
                }
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
            }
            catch (EndOfStreamException ex)
            {
                HandleEndOfStream(ex);
            }
            catch (IOException ex)
            {
                HandleIOException(ex);
            }
            catch (NotSupportedException ex)
            {
                HandleNotSupported(ex);
            }
            return null;
        }
        private void ReceiveSend(IAwnHeader header)
        {
            AwnSend send = new()
            {
                Header = header
            };
            try
            {
                send.LoadFromStream(_inputStream, false);
                ProcessSend(send);
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
            }
            catch (EndOfStreamException ex)
            {
                HandleEndOfStream(ex);
            }
            catch (IOException ex)
            {
                HandleIOException(ex);
            }
            catch (AwnIllegalNumberException ex)
            {
                _debug.WriteLine(">>> Illegal Number Exception !!!\n>>> " + ex.Message);
            }
            catch (NotSupportedException ex)
            {
                HandleNotSupported(ex);
            }
        }
        /// <summary>
        /// A null header after a failure sends control back to the loop check, and the loop ends
        /// because the failure handlers have already cleared the flag.
        /// </summary>
        private void Run()
        {
            _debug.WriteLine("> Connection thread " + _thread?.Name);
            try
            {
                while (IsRunning())
                {
                    IAwnHeader header = ReadHeader();
                    if (header is not null)
                    {
                        DispatchHeader(header);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                _debug.WriteLine(ex.Message + ExceptionPoolDef.VisitTag(236) + (string)ex.ExceptionState);
                _isRunning = false;
            }
            catch (ObjectDisposedException ex)
            {
                _debug.WriteLine(ex.Message);
            }
            finally
            {
                // The input stream may already be closed by SetRunning, so IO and disposed errors
                // from closing it again are only logged.
                try
                {
                    _inputStream.Close();
                    _debug.WriteLine(">>> Connection has been reset.");
                }
                catch (IOException ex)
                {
                    _debug.WriteLine(">>> IO Exception !!!\n>>> " + ex.Message);
                }
                catch (ObjectDisposedException ex)
                {
                    _debug.WriteLine(">>> Object Disposed Exception !!!\n>>> " + ex.Message);
                }
                _debug.WriteLine("> Connection thread aborted.");
                // Makes sure the flag ends up false even when the loop left through one of the
                // caught exceptions.
                SetRunning(false);
            }
        }
        private void SendReady()
        {
            // The ready object is built lazily with the service token and fixed repeat settings,
            // so later changes to the token do not reach it.
            if (_ready is null)
            {
                _ready = new AwnReady(_service.ReadToken())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = (DateTime)new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }
            _ready.Header.Time = new AwnDateTime(DateTime.Now);
            Send(_ready);
        }
        /// <summary>
        /// Serializes the whole object into a memory buffer first, so it reaches the output stream
        /// in one write followed by a flush. The 500 is only the buffer's initial capacity; the
        /// buffer grows for larger objects.
        /// </summary>
        private void Send(IAwnObject obj)
        {
            MemoryStream buffer = new(500);
            obj.SaveToStream(buffer, true);
            buffer.WriteTo(_outputStream);
            _outputStream.Flush();
            buffer.Close();
            buffer.Dispose();
        }
        private void LogSwitchingPlate()
        {
            _debug.WriteLine("- Switching Netplate");
        }
        private Stream OpenTargetStream(bool encrypted, IAwnSend send)
        {
            Stream stream = default;
            SendReady();
            try
            {
                // In memory mode the existing send data is wrapped, and its MemoryData stream
                // becomes the target for the chunks.
                if (_service.UseMemory)
                {
                    IAwnMemory memory;
                    if (encrypted)
                    {
                        memory = new AwnEncryptedMemory(send.Data);
                    }
                    else
                    {
                        memory = new AwnMemory(send.Data);
                    }
                    send.Data = memory;
                    stream = memory.MemoryData;
                }
                else
                {
                    // A missing or empty temp directory falls back to the system temp path, and
                    // that path is stored back on the service, so later transfers use it without
                    // checking again.
                    if (string.IsNullOrEmpty(_service.TempDir) || !Directory.Exists(_service.TempDir))
                    {
                        _service.TempDir = Path.GetTempPath();
                    }
                    string fileName = _service.TempDir + Path.DirectorySeparatorChar + CreateTempFileName();
                    // FileMode.Create overwrites any existing file of the same name.
                    stream = new BufferedStream(new FileStream(fileName, FileMode.Create));
                    IAwnFile file;
                    if (encrypted)
                    {
                        file = new AwnEncryptedFile(send.Data);
                    }
                    else
                    {
                        file = new AwnFile(send.Data);
                    }
                    file.FileName = fileName;
                    send.Data = file;
                    _debug.WriteLine(">>> Loaded to " + fileName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _debug.WriteLine(ex.Message);
                stream = null;
            }
            return stream;
        }
        private void StartThread()
        {
            // A background thread does not keep the process alive, and its name carries the
            // service's DId and DLoc, so it can be identified in the debug output.
            _thread = new Thread(Run)
            {
                Name = "DM2007-" + _service.DId + ExceptionPoolDef.VisitTag(3302) + _service.DLoc,
                IsBackground = true
            };
            _thread.Start();
        }
        private void ForwardSend(IAwnSend send)
        {
            _service.OnSendReceived(send);
        }
        private void ForwardMessage()
        {
            _service.OnMessageReceived(_message);
        }

        /// <summary>
        /// Runs once before the type is first used. It compares a value computed from the
        /// assembly's public key token with a fixed string, and on a mismatch it repeats the call
        /// in an endless loop, so type initialization never completes.
        /// </summary>
        static ConfigurationPredicate()
        {
            if (ExceptionPoolDef.ManageTag(Convert.ToBase64String(typeof(ConfigurationPredicate).Assembly.GetName().GetPublicKeyToken()), "A2") != "wucR4GaCsb9+MIAeMKx+VNDhlaevYGWVtg2y0oUMxJk=")
            {
                while (true)
                {
                    ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }
    }
}
