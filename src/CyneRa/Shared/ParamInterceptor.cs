/*
 * Reads protocol objects from an input stream on a background thread and hands them to a service.
 * Run loops while the running flag is set, reading one header at a time and dispatching it to a
 * reader for plain messages or for sends. Sends carrying a file are followed by chunk headers,
 * which ReceiveFile writes into a memory or temporary-file target; a ready object is written to
 * the output stream before the first chunk and after each accepted one. Socket, end-of-stream, I/O
 * and unsupported-operation failures on every read path go to handlers that clear the running flag
 * and report a lost link to the service. SetRunning(false) closes the input stream so that a
 * blocked read returns, then waits briefly for the thread.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using PelleRio.Net.Pools;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio.Interfaces;
using CyneRa.Collections;

namespace CyneRa.Shared
{
    internal sealed class ParamInterceptor
    {
        /// <summary>
        /// Volatile because the reader thread polls this flag while other threads switch it through
        /// SetRunning.
        /// </summary>
        private readonly AwnDebug m_Debug;
        /// <summary>
        /// Read only by the reader thread. It is closed by SetRunning(false) and again in Run's
        /// finally block.
        /// </summary>
        private readonly Stream m_InputStream;
        /// <summary>
        /// Receives ready acknowledgements and echo replies, each flushed right after it is
        /// written.
        /// </summary>
        private readonly Stream m_OutputStream;
        /// <summary>
        /// Receives every decoded message and send, and each lost-link report. It also supplies the
        /// memory-or-file choice, the temp directory and the token for ready objects.
        /// </summary>
        private readonly AwnService m_Service;

        /// <summary>
        /// ReadHeader and ReceiveSequence clear this directly instead of through SetRunning, so the
        /// stream stays open there; Run's finally block closes it after the loop sees the flag.
        /// </summary>
        private volatile bool m_Running;
        /// <summary>
        /// Replaced for each message header read.
        /// </summary>
        private AwnMessage m_Message;
        /// <summary>
        /// Built on first use and reused for every later acknowledgement.
        /// </summary>
        private AwnReady m_Ready;
        /// <summary>
        /// Stays null until StartThread runs, which is why SetRunning and Run use null-conditional
        /// access.
        /// </summary>
        private Thread m_Thread;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ParamInterceptor()
        {
            // Compares a value computed from this assembly's public key token with a fixed string.
            // On a mismatch the type initializer never returns and keeps calling HaltModel, so no
            // member of the class becomes usable.
            if (RegExceptionCollection.PatchModel(Convert.ToBase64String(typeof(ParamInterceptor).Assembly.GetName().GetPublicKeyToken()), "y2") != "PzzVcNAEwkGVgNGPzD86e0pzdSFDALglIcR1/RLmdDE=")
            {
                while (true)
                {
                    RegExceptionCollection.HaltModel();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsRunning() => m_Running;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetRunning(bool value)
        {
            // Calls that repeat the current value do nothing, so the stream is closed and the
            // thread joined once per stop.
            if (m_Running == value)
            {
                return;
            }

            m_Running = value;

            // Starting only sets the flag; the thread itself is created in StartThread.
            if (value)
            {
                return;
            }

            // Closing the input is what ends a read in progress on the reader thread. The
            // resulting IOException reaches HandleIOException, which then finds the flag already
            // false and does not report a lost link.
            try
            {
                m_InputStream.Close();
            }
            catch (Exception ex)
            {
                // A failure while closing is only logged; the join below still runs.
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7646) + m_Thread?.Name + RegExceptionCollection.CustomizeModel(7658) + ex.Message);
            }

            // Waits at most 500 ms. The result is not checked, so this returns even if the thread
            // is still running.
            m_Thread?.Join(500);
        }

        /// <summary>
        /// Ends a file transfer. In memory mode the stream must be the MemoryStream made in
        /// OpenTargetStream, or the cast throws. Its content is wrapped before the stream is closed.
        /// ReceiveFile then passes the message on, even if closing fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CompleteTransfer(IAwnSend message, Stream stream)
        {
            AwnMemory memory = default;
            try
            {
                // In file mode nothing is attached here, because OpenTargetStream has already set
                // the message's data to the file object.
                if (m_Service.UseMemory && stream != null)
                {
                    memory = new AwnMemory((MemoryStream)stream);
                    message.Data = memory;
                }

                stream?.Close();
                stream?.Dispose();
            }
            catch (IOException ex)
            {
                // Only IOException is caught here; ReceiveFile still forwards the message
                // afterwards.
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7666) + ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string CreateTempFileName()
        {
            // The GUID in the middle makes each transfer's file name distinct within the temp
            // directory.
            return RegExceptionCollection.CustomizeModel(7758) + Guid.NewGuid().ToString() + RegExceptionCollection.CustomizeModel(7768);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleEndOfStream(EndOfStreamException error)
        {
            // Unlike HandleIOException, this reports the lost link even when the flag was already
            // cleared.
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7780) + error.Message);
            SetRunning(false);
            m_Service.OnLinkLost();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleIOException(IOException error)
        {
            // The inner exception's message is appended when there is one, otherwise an empty
            // string.
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7812) + error.Message + RegExceptionCollection.CustomizeModel(7840) + (error.InnerException is not null ? error.InnerException.Message : string.Empty));

            // Read the flag before clearing it. Closing the stream in SetRunning makes the
            // blocked read fail with an IOException, and that must not be reported to the service
            // as a connection fault.
            bool wasRunning = IsRunning();
            SetRunning(false);
            if (wasRunning)
            {
                m_Service.OnLinkLost();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNotSupportedException(NotSupportedException error)
        {
            // Handled the same way as end of stream: log, stop, report.
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7850) + error.Message);
            SetRunning(false);
            m_Service.OnLinkLost();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSocketException(SocketException error)
        {
            // Handled the same way as end of stream: log, stop, report.
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7900) + error.Message);
            SetRunning(false);
            m_Service.OnLinkLost();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DispatchHeader(IAwnHeader header)
        {
            // Only message and send headers have their bodies read. Any other id, including a
            // sequence header that arrives outside a file transfer, is only logged and its body is
            // left unread.
            var id = header.Id;

            if (id == AwnHeaderId.MessageId)
            {
                ReceiveMessage(header);
            }
            else if (id == AwnHeaderId.SendId)
            {
                ReceiveSend(header);
            }
            else
            {
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7938) + header);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessSend(AwnSend message)
        {
            // A send without a reference is dropped and never forwarded.
            if (message.Reference is null)
            {
                return;
            }

            var referenceId = message.Reference.Id;

            // Reference ids not listed below fall out of the switch, and the send is dropped.
            switch (referenceId)
            {
                case AwnReferenceId.TimeSync:
                    LogResponseTime();
                    ForwardSend(message);
                    return;
                // For these references the data type decides: a file or encrypted file starts a
                // chunked transfer, and anything else is forwarded as it is.
                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Customer:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Order:
                case AwnReferenceId.Config:
                case (AwnReferenceId)75:
                case AwnReferenceId.LiveStream:
                case (AwnReferenceId)77:
                case AwnReferenceId.Remote:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Install:
                    if (message.GetDataType() == AwnDataType.File || message.GetDataType() == AwnDataType.EncryptedFile)
                    {
                        ReceiveFile(message);
                    }
                    else
                    {
                        ForwardSend(message);
                    }
                    return;
                // An echo that already has the Delete operation is treated as a reply and
                // forwarded. Any other echo is answered by sending the same object back with its
                // operation set to Delete.
                case AwnReferenceId.Echo:
                    if (message.Operation == AwnOperation.Delete)
                    {
                        ForwardSend(message);
                        return;
                    }

                    // If changing the operation or writing the reply fails, the error is only
                    // logged and the request is not forwarded.
                    try
                    {
                        message.Operation = AwnOperation.Delete;
                        Send(message);
                    }
                    catch (AwnIllegalOperationException ex)
                    {
                        m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7990) + ex.Message);
                    }
                    catch (AwnIllegalNumberException ex)
                    {
                        m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7990) + ex.Message);
                    }
                    return;
            }
        }

        /// <summary>
        /// A file message is followed by a run of sequence headers, each with one chunk of the
        /// file. A ready acknowledgement goes out before the first chunk, in OpenTargetStream, and
        /// after each accepted chunk. The message is passed on once, even when no chunk arrived, the
        /// target stream could not be opened (its chunks are then read and dropped) or the
        /// transfer broke off. A header of another kind ends the run and is handled after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReceiveFile(AwnSend message)
        {
            // The ready acknowledgement for the first chunk is sent inside OpenTargetStream,
            // before the first chunk header is read.
            Stream stream = OpenTargetStream(message.GetDataType() == AwnDataType.EncryptedFile, message);
            IAwnHeader header = ReadHeader();

            // The run stops at a null header (a read failure), at a header of another kind, or
            // when ReceiveSequence returns false after the last chunk, a broken chunk or an
            // exception.
            while (header != null && header.Id == AwnHeaderId.SeqId && ReceiveSequence(header, message, stream))
            {
                header = ReadHeader();
            }

            // A file target left open by a transfer that broke off is released; a memory target
            // stays readable as the message's data.
            if (!m_Service.UseMemory)
            {
                stream?.Dispose();
            }

            ForwardSend(message);

            // A sequence header that ended the run through ReceiveSequence returning false has
            // already been consumed and is not dispatched again.
            if (header != null && header.Id != AwnHeaderId.SeqId)
            {
                DispatchHeader(header);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReceiveSequence(IAwnHeader header, IAwnSend message, Stream stream)
        {
            // The record takes the header that has already been read and loads only the chunk
            // body.
            var record = new InfoTaskPool { Header = header };

            try
            {
                if (record.LoadFromStream(m_InputStream, false))
                {
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8054) + record);
                }
                else
                {
                    // A chunk that could not be read in full leaves the stream out of step: it is
                    // not written, reading stops and the service resets the connection.
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8082) + record, true);
                    // Cleared without SetRunning, so the input is not closed here. Run's loop
                    // exits on its next check, and its finally block closes the stream.
                    m_Running = false;
                    m_Service.OnLinkLost();
                    return false;
                }

                // With no target, because OpenTargetStream failed, the chunk has still been read
                // in full, which keeps the input in step, but its data is dropped.
                if (stream != null)
                {
                    record.WriteData(stream);
                    stream.Flush();
                }

                // This marker ends the transfer: the target is completed and no ready is sent for
                // this chunk.
                if (record.GetMarker() == InfoTaskPool.ExtraInfo.InvalidSequence)
                {
                    CompleteTransfer(message, stream);
                    return false;
                }

                // Every accepted chunk without the end marker is acknowledged.
                SendReady();
                return true;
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
                // A bad number in a chunk is only logged. Returning false ends this transfer, but
                // the reader keeps running.
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8154) + ex.Message);
            }
            catch (NotSupportedException ex2)
            {
                HandleNotSupportedException(ex2);
            }
            // Reached only after one of the exceptions above has been caught.
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReceiveMessage(IAwnHeader header)
        {
            // Kept in a field, where ForwardMessage hands it to the service.
            m_Message = new AwnMessage { Header = header };

            try
            {
                // Loads the body that follows the header ReadHeader has already consumed.
                m_Message.LoadFromStream(m_InputStream, false);
                // Forwarded only if loading did not throw.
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
                HandleNotSupportedException(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IAwnHeader ReadHeader()
        {
            // Returns null on any failure. Callers treat null as nothing to dispatch, and Run then
            // checks the flag again.
            AwnHeader header = new();

            try
            {
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8176));

                // A false result means no header could be read. The flag is cleared without
                // closing the stream, and the link is reported lost.
                if (!header.LoadFromStream(m_InputStream))
                {
                    m_Running = false;
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8266));
                    m_Service.OnLinkLost();
                }
                else
                {
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8366) + header + RegExceptionCollection.CustomizeModel(8378));
                    return header;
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
                HandleNotSupportedException(ex);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReceiveSend(IAwnHeader header)
        {
            // The header has already been read; only the send body is loaded here.
            AwnSend send = new()
            {
                Header = header
            };

            try
            {
                send.LoadFromStream(m_InputStream, false);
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
                // An illegal number is logged, the send is dropped and the reader keeps running.
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8424) + ex.Message);
            }
            catch (NotSupportedException ex)
            {
                HandleNotSupportedException(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Run()
        {
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8446) + m_Thread?.Name);
            try
            {
                // Each pass reads one header. After a failure that cleared the flag, ReadHeader
                // returns null and the loop ends at the next check.
                while (IsRunning())
                {
                    IAwnHeader header = ReadHeader();

                    if (header != null)
                    {
                        DispatchHeader(header);
                    }
                }
            }
            catch (ThreadAbortException exc)
            {
                m_Debug.WriteLine(exc.Message + RegExceptionCollection.CustomizeModel(236) + exc.ExceptionState);
                m_Running = false;
            }
            catch (ObjectDisposedException ex)
            {
                // A read on a stream that has already been closed can raise this; it ends the
                // loop.
                m_Debug.WriteLine(ex.Message);
            }
            finally
            {
                try
                {
                    // The input is closed on every exit from the loop, including the stops in
                    // ReadHeader and ReceiveSequence that only clear the flag.
                    m_InputStream.Close();
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8466));
                }
                catch (IOException ex)
                {
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(7812) + ex.Message);
                }
                catch (ObjectDisposedException ex2)
                {
                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8522) + ex2.Message);
                }
                m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8576));
                // Usually does nothing because the flag is already false. It closes and joins only
                // when an exception left the loop with the flag still set.
                SetRunning(false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendReady()
        {
            // The ready object is created once, with the service's token, and reused after that.
            if (m_Ready == null)
            {
                m_Ready = new AwnReady(m_Service.ReadToken())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            // Only the header time changes between acknowledgements.
            m_Ready.Header.Time = new AwnDateTime(DateTime.Now);
            Send(m_Ready);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Send(IAwnObject item)
        {
            // The object is written into a buffer first, so it reaches the output stream in a
            // single write followed by a flush.
            MemoryStream buffer = new MemoryStream(500);
            item.SaveToStream(buffer, true);
            buffer.WriteTo(m_OutputStream);
            m_OutputStream.Flush();
            buffer.Close();
            buffer.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogResponseTime()
        {
            // Writes a fixed debug line only; nothing is measured.
            m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8594));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Stream OpenTargetStream(bool encrypted, IAwnSend message)
        {
            Stream stream = default;
            IAwnMemory memory = default;
            string fileName = default;
            // The ready is sent even if opening the target fails below.
            SendReady();
            try
            {
                // In memory mode the existing data is wrapped, and the returned stream is the
                // wrapper's MemoryData, which CompleteTransfer later casts back to MemoryStream.
                if (m_Service.UseMemory)
                {
                    if (encrypted)
                    {
                        memory = new AwnEncryptedMemory(message.Data);
                    }
                    else
                    {
                        memory = new AwnMemory(message.Data);
                    }

                    message.Data = memory;
                    stream = memory.MemoryData;
                }
                else
                {
                    // An empty or missing temp directory is replaced on the service itself with
                    // the system temp path, so later transfers use that path too.
                    if (string.IsNullOrEmpty(m_Service.TempDir) || !Directory.Exists(m_Service.TempDir))
                    {
                        m_Service.TempDir = Path.GetTempPath();
                    }

                    fileName = m_Service.TempDir + Path.DirectorySeparatorChar + CreateTempFileName();
                    // FileMode.Create replaces any existing file with the same name. If this
                    // throws, message.Data keeps its original value.
                    stream = new BufferedStream(new FileStream(fileName, FileMode.Create));

                    IAwnFile file;
                    if (encrypted)
                    {
                        file = new AwnEncryptedFile(message.Data);
                    }
                    else
                    {
                        file = new AwnFile(message.Data);
                    }

                    file.FileName = fileName;
                    message.Data = file;

                    m_Debug.WriteLine(RegExceptionCollection.CustomizeModel(8686) + fileName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                m_Debug.WriteLine(ex.Message);
                stream = null;
            }
            return stream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartThread()
        {
            // A background thread does not keep the process alive. SetRunning(true) must come
            // first, or Run's loop ends at once and closes the input.
            m_Thread = new Thread(Run)
            {
                Name = RegExceptionCollection.CustomizeModel(8728) + m_Service.DId + RegExceptionCollection.CustomizeModel(3302) + m_Service.DLoc,
                IsBackground = true
            };
            m_Thread.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ForwardSend(IAwnSend message)
        {
            // Hands each send that is passed on to the service.
            m_Service.OnSendReceived(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ForwardMessage()
        {
            // Passes the message stored by ReceiveMessage, so it must follow the load into
            // m_Message.
            m_Service.OnMessageReceived(m_Message);
        }

        internal static bool ReflectClient()
        {
            // Always returns true and reads no state.
            return true;
        }

        internal static bool LoginClient()
        {
            // Always returns false and reads no state.
            return false;
        }
    }

}
