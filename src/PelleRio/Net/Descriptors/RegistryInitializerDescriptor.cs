using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PelleRio.Net.Structs;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio.Interfaces;


#pragma warning disable 1591

namespace PelleRio.Net.Descriptors
{
    internal sealed class RegistryInitializerDescriptor {
        #region Fields

        private readonly AwnDebug _debug;

        /// <summary>
        ///     Data input/output
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        ///     My Agent
        /// </summary>
        private readonly AwnService _service;

        /// <summary>
        ///     Whether to process the stream
        /// </summary>
        private volatile bool _processing;

        /// <summary>
        ///     Current Action Header
        /// </summary>
        private AwnHeader _header;

        /// <summary>
        ///     Current AM (Announcement)-Action
        /// </summary>
        private AwnMessage _message;

        /// <summary>
        ///     Current AR (Acknowledge)-Action
        /// </summary>
        private AwnReady _ready;

        /// <summary>
        ///     Whether incoming data is being received into storage.
        /// </summary>
        private bool _receivingData;

        /// <summary>
        ///     Storage for incoming data.
        /// </summary>
        private Stream _dataStream;

        /// <summary>
        ///     Current AS (Send)-Action
        /// </summary>
        private AwnSend _send;

        /// <summary>
        ///     The server-side or client-side wait thread.
        /// </summary>
        private Thread _thread;

        #endregion

        #region Methods

        #region Properties

        /// <summary>
        ///     Whether to process the stream
        /// </summary>
        internal bool Processing {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return _processing;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                // Setting the same value twice does nothing, so the stream is closed and the
                // thread joined at most once per transition to false, even though several error
                // handlers and the finally block in Listen all set Processing to false.
                if (_processing == value) {
                    return;
                }

                _processing = value;
                // Turning processing on only sets the flag; the stream is left as it is and no
                // thread is started here.
                if (value) {
                    return;
                }

                // Closing the stream is what unblocks a header read pending in Listen, so the wait
                // thread can see _processing is false and leave its loop; the Join afterwards
                // waits at most 500 ms and does not fail if the thread is still running.
                try {
                    _stream.Close();
                }
                catch (Exception E) {
                    _debug.WriteLine("Close this thread in an abnormal way! " + _thread.Name + ". Message: " + E.Message);
                }

                // make the thread exit after closing the stream.
                _thread.Join(500);
            }
        }

        #endregion

        #region Networks

        /// <summary>
        ///     Store received content in memory or local storage.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StoreContent() {
            try {
                // The storage stream is closed before it is handed on so all buffered bytes reach
                // the temporary file; in memory mode the closed MemoryStream is wrapped as it is,
                // so AwnMemory has to read it in a way that still works after Close.
                if (_dataStream != null) {
                    _dataStream.Close();
                    _dataStream.Dispose();
                }

                // In file mode _send.Data already holds the file name set by PrepareStorage, so
                // only memory mode needs to attach the received bytes here.
                if (_service.UseMemory) {
                    _send.Data = new AwnMemory((MemoryStream) _dataStream);
                }
            }
            catch (IOException E) {
                _debug.WriteLine("Error occured while storing downloaded content: " + E.Message);
            }
            finally {
                // The receive flag is cleared even if storing fails, so a later SeqId header is no
                // longer routed to LoadRecord.
                _receivingData = false;
            }

            // The service is called even when closing the storage raised an IOException, so it
            // always gets the send operation that ended the transfer.
            _service.OnSendReceived(_send); // _send: Received Send Operation containing Image Data as byte[] in MemoryMethod, and as Filepath string in FileMethod
        }

        /// <summary>
        ///     Create the temporary file name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string CreateTempFileName()  {
            // The GUID makes each temporary file name unique within the directory.
            return "AwnReferenceFile" + Guid.NewGuid().ToString() + ".tmp";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleEndOfStream(EndOfStreamException E) {
            _debug.WriteLine("Stream elegantly closed. Error message: " + E.Message);
            Processing = false;
            _service?.OnLinkLost();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleIOException(IOException E) {
            _debug.WriteLine("broken content caused simply by IOE exception. IOE message: " + E.Message + ", IOE Inner-Exception: " + (E.InnerException != null ? E.InnerException.Message : string.Empty));
            // OnLinkLost is called only when this call is the one that stops processing, so an
            // IOException that arrives after shutdown has begun (for example from the stream being
            // closed) does not notify the service twice.
            bool wasProcessing = Processing;
            Processing = false;
            if (_service != null && wasProcessing) {
                _service.OnLinkLost();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleNotSupportedException(NotSupportedException E) {
            _debug.WriteLine("broken content caused simply by NSE exception. NSE message: " + E.Message);
            Processing = false;
            _service?.OnLinkLost();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleSocketException(SocketException E) {
            // [Connection Shutdown]: either from the client or the server.
            _debug.WriteLine("broken content caused simply by SE exception. SE message: " + E.Message);
            Processing = false;
            _service?.OnLinkLost();
        }

        #endregion

        #region Core Flow

        /// <summary>
        ///     Dispatch the current header to the matching loader.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ProcessHeader()
        {
            switch (_header.Id) {
                case AwnHeaderId.MessageId:
                    LoadMessage();
                    return;

                case AwnHeaderId.SendId:
                    LoadSend();
                    return;

                case AwnHeaderId.SeqId:
                    // Sequence headers are handled only while a transfer prepared by
                    // PrepareStorage is still open; otherwise the record is read and dropped, so
                    // the stream stays in step.
                    if (_receivingData) {
                        LoadRecord();
                        return;
                    }

                    _debug.WriteLine("Record outside a transfer, skipping: " + _header);
                    new MapperProxyStructBuilder {Header = _header}.LoadFromStream(_stream);
                    return;
            }

            // [DEFAULT] The length of an unknown message is not known, so its body cannot be
            // skipped: processing stops as after a header that could not be read.
            _debug.WriteLine("Message Unknown, skipping: " + _header);
            _processing = false;
            _service?.OnLinkLost();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ProcessSend() {
            switch (_send.Reference.Id) {
                case AwnReferenceId.Echo:
                    // An echo whose operation is already Delete is treated as the reply to our own
                    // echo and handed to the service; any other echo is sent back with its
                    // operation changed to Delete.
                    if (_send.Operation == AwnOperation.Delete) {
                        HandOverSend();
                        break;
                    }

                    try {
                        _send.Operation = AwnOperation.Delete;
                        Write(_send);
                    }
                    catch (AwnIllegalOperationException E) {
                        _debug.WriteLine("Sending completely failed. Message: " + E.Message);
                    }
                    catch (AwnIllegalNumberException E) {
                        _debug.WriteLine("Sending completely failed. Message: " + E.Message);
                    }

                    break;

                case AwnReferenceId.TimeSync:
                    // Log our response time
                    LogResponseTime();
                    HandOverSend();
                    break;

                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Customer:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Order:
                case AwnReferenceId.Config:
                case AwnReferenceId.LiveStream:
                case AwnReferenceId.Remote:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Install:
                    // Only file-typed data needs a follow-up transfer of records; other data types
                    // arrive complete in the send itself and go straight to the service.
                    if (_send.GetDataType() != AwnDataType.File) {
                        HandOverSend();
                    }
                    else {
                        PrepareStorage();
                    }

                    break;
            }
        }

        #endregion

        #region Loaders

        /// <summary>
        ///     Get the record from stream.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadRecord() {
            var record = new MapperProxyStructBuilder {Header = _header};
            try {
                if (record.LoadFromStream(_stream)) {
                    _debug.WriteLine("Successfully Loaded Record:" + record);
                }
                else {
                    // An incomplete record is neither stored nor acknowledged: the stream is out
                    // of step, so processing stops as after a header that could not be read.
                    _debug.WriteLine("Loading Record has not enough data. Incomplete: " + record, true);
                    _processing = false;
                    _service?.OnLinkLost();
                    return;
                }

                // The storage stream is null when PrepareStorage failed to create it; the record
                // is still read and acknowledged, only its payload is not kept.
                if (_dataStream != null) {
                    // Copy the payload from the stream to memory or the local temp file
                    record.WriteData(_dataStream);
                    _dataStream.Flush();
                }

                // The last record of a transfer closes the storage and hands the send to the
                // service; every other record is answered with a ready message so the peer sends
                // the next one.
                switch (record.GetMarker()) {
                    case MapperProxyStructBuilder.AccessibleObjectType.End:
                        StoreContent();
                        break;

                    default:
                        SendReady();
                        break;
                }
            }
            catch (SocketException E) {
                HandleSocketException(E);
            }
            catch (EndOfStreamException E) {
                HandleEndOfStream(E);
            }
            catch (IOException E) {
                HandleIOException(E);
            }
            catch (AwnIllegalNumberException E) {
                _debug.WriteLine("Receiving Failed. Wrong number format on stream. Message " + E.Message);
            }
            catch (NotSupportedException E) {
                HandleNotSupportedException(E);
            }
        }

        /// <summary>
        ///     Format of ServerLink (Multiple Packets):
        ///     - AM Header (MessageSize = 0)
        ///     - AM CALLBACK (Message or Packet)
        ///     - AM CALLBACK
        ///     - ...
        ///     - AM CALLBACK
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadMessage() {
            _message = new AwnMessage {Header = _header};
            try {
                _message.LoadFromStream(_stream);
                HandOverMessage();
            }
            catch (SocketException E) {
                HandleSocketException(E);
            }
            catch (EndOfStreamException E) {
                HandleEndOfStream(E);
            }
            catch (IOException E) {
                HandleIOException(E);
            }
            catch (NotSupportedException E) {
                HandleNotSupportedException(E);
            }
        }

        /// <summary>
        ///     Update as above.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadSend() {
            _send = new AwnSend {Header = _header};
            try {
                _send.LoadFromStream(_stream);
                ProcessSend();
            }
            catch (SocketException E) {
                HandleSocketException(E);
            }
            catch (EndOfStreamException E) {
                HandleEndOfStream(E);
            }
            catch (IOException E) {
                HandleIOException(E);
            }
            catch (AwnIllegalNumberException E) {
                _debug.WriteLine("Receiving Failed. Wrong number format on stream. Message " + E.Message);
            }
            catch (NotSupportedException E) {
                HandleNotSupportedException(E);
            }
        }

        #endregion
        #endregion

        #region Threading
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Listen() {
            _debug.WriteLine("SocketListener " + _thread.Name);
            try {
                while (Processing) {
                    _header = new AwnHeader();
                    try {
                        _debug.WriteLine("Waiting to receive Header.");
                        bool loaded = _header.LoadFromStream(_stream);
                        if (!loaded) {
                            // Seems like we had EoF
                            _processing = false;
                            _debug.WriteLine("Loading Header was not successful (not enough data in stream).");
                            _service?.OnLinkLost();
                        }
                        else {
                            _debug.WriteLine("Successfully Loaded Header: " + _header + ".");
                            ProcessHeader();
                        }
                    }
                    catch (SocketException E) {
                        HandleSocketException(E);
                    }
                    catch (EndOfStreamException E) {
                        HandleEndOfStream(E);
                    }
                    catch (IOException E) {
                        HandleIOException(E);
                    }
                    catch (NotSupportedException E) {
                        HandleNotSupportedException(E);
                    }
                }
            }
            catch (ThreadAbortException E) {
                //this is OK
                _debug.WriteLine(E.Message + " (SocketListener: " + E.ExceptionState);
                // ResetAbort cancels the pending abort so the finally block and the rest of the
                // method run normally instead of the abort being raised again at the end of the
                // catch.
                Thread.ResetAbort();
                _processing = false;
            }
            catch (ObjectDisposedException E) {
                _debug.WriteLine(E.Message);
            }
            finally {
                try {
                    _stream.Close();
                    _debug.WriteLine("Closed Stream successfully.");
                    // A transfer still open when listening ends releases its storage.
                    if (_receivingData) {
                        _dataStream?.Dispose();
                    }
                }
                catch (IOException E) {
                    _debug.WriteLine("broken content caused simply by IOE exception. IOE message: " + E.Message);
                }
                catch (ObjectDisposedException E) {
                    _debug.WriteLine("Message: " + E.Message);
                }

                _debug.WriteLine("SocketListener terminated.");
                // Processing is set to false after the stream is closed here; when the flag was
                // already false this does nothing, otherwise it closes the stream a second time
                // and joins the current thread with the 500 ms limit.
                Processing = false;
            }
        }
        #endregion

        #region Senders

        /// <summary>
        ///     Send a ready message to the peer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendReady() {
            // The ready message is built once with the service token and reused; only its header
            // time is refreshed before each send.
            if (_ready == null) {
                _ready = new AwnReady(_service.ReadToken()) {Repeat = AwnRepeat.Last, RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed)};
            }

            _ready.Header.Time = new AwnDateTime(DateTime.Now);
            Write(_ready);
        }

        /// <summary>
        ///     Write AwnObject to Stream
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Write(IAwnObject record) {
            // Every write is flushed at once so the peer receives the acknowledgement without
            // waiting for more output.
            record.SaveToStream(_stream, true);
            _stream.Flush();
        }

        #endregion

        #region Sets
        /// <summary>
        ///     Log response time
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LogResponseTime() {
            _debug.WriteLine("Response Time: ");
        }
        #endregion

        #region Gets
        /// <summary>
        ///     Create one of these strategies to store incoming data.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PrepareStorage() {
            string path = "";
            FileStream file;

            // The flag is set and the peer acknowledged before the storage exists, so sequence
            // records are routed to LoadRecord even if creating the storage fails below.
            _receivingData = true;
            SendReady();

            try {
                if (_service.UseMemory) {
                    // memory method
                    _dataStream = new MemoryStream(8192);
                }
                else {
                    // file method
                    if (string.IsNullOrEmpty(_service.TempDir)) {
                        _service.TempDir = Path.GetTempPath();
                    }
                    else {
                        // A configured temporary directory that no longer exists is replaced for
                        // good with the system temporary path, so later transfers also use it.
                        if (!Directory.Exists(_service.TempDir)) {
                            // not existent anymore... OS temp will be used
                            _service.TempDir = Path.GetTempPath();
                        }
                    }

                    // Example: with TempDir "C:\Temp" the file becomes "C:\Temp\AwnReferenceFile"
                    // followed by a new GUID and ".tmp"; a TempDir that already ends in a
                    // separator gets a doubled separator.
                    path = _service.TempDir + Path.DirectorySeparatorChar + CreateTempFileName();
                    // FileMode.Create overwrites an existing file of the same name; the GUID in
                    // the name keeps separate transfers from sharing a file.
                    file = new FileStream(path, FileMode.Create);
                    _dataStream = new BufferedStream(file);
                    ((AwnFile) _send.Data).FileName = path;
                    _debug.WriteLine("Temporary file successfully created: " + path);
                }
            }
            catch (Exception E) when (E is IOException || E is UnauthorizedAccessException) {
                _debug.WriteLine(E.Message);
                // On failure the storage is dropped so LoadRecord skips copying payloads for this
                // transfer.
                _dataStream?.Dispose();
                _dataStream = null;
            }
        }
        #endregion

        #region Instantiation
        /// <summary>
        ///     gets the stream-socket-thread up and running.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartThread() {
            // The listener runs as a background thread so it does not keep the process alive on
            // its own when the host exits.
            _thread = new Thread(Listen) {Name = "Streamthread on behalf of " + _service.DId + "@" + _service.DLoc, IsBackground = true};
            _thread.Start();
        }
        #endregion

        #region Validations
        /// <summary>
        ///     Hand the received send operation over to the service.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandOverSend() {
            _service.OnSendReceived(_send);
        }
        #endregion

        #region Recordings
        /// <summary>
        ///     Hand over needed information to host
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandOverMessage() {
            _service.OnMessageReceived(_message);
        }
        #endregion
    }

}
