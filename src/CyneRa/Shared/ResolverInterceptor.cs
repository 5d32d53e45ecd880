/*
 * Receives one incoming object from a shared connection stream and turns it into a send, a message
 * or nothing. ReceiveAsync reads a header, and DispatchHeaderAsync picks the message path or the
 * send path by the header id. Sends whose reference carries file data then pull a series of
 * sequence blocks into memory or a temp file. Each block is answered with a ready object written
 * back on the same stream. Connection errors, and a header that cannot be loaded, close the link
 * through the service and yield null rather than throwing, while a loaded message is kept in
 * Message and raised as an AwnMessageException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio.Interfaces;
using PelleRio.Net.Pools;

namespace CyneRa.Shared
{
    /// <summary>
    /// Reading and the ready replies both use m_Stream, and nothing here locks it, so overlapping
    /// receives on one instance would interleave their bytes.
    /// </summary>
    internal class ResolverInterceptor
    {
        private readonly IAwnDebug m_Debug;
        private readonly Stream m_Stream;
        /// <summary>
        /// Built on first use by SendReadyAsync and reused for every later ready, with only its
        /// header time changing.
        /// </summary>
        private AwnReady m_Ready;
        private readonly AwnAsyncService m_Service;
        /// <summary>
        /// Set at the start of each message read, so it holds the latest message even when loading
        /// that message stopped part way.
        /// </summary>
        internal AwnMessage Message { get; private set; }

        /// <summary>
        /// Returns null for a message, an unknown id, a failed transfer or a lost link; a message
        /// that loads completely ends in an AwnMessageException instead.
        /// </summary>
        internal async Task<IAwnSend> ReceiveAsync(CancellationToken cancellationToken)
        {
            return await DispatchHeaderAsync(await ReadHeaderAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Null means no header: either the stream gave none and the link was closed, or a
        /// connection error was handled by HandleConnectionLostAsync.
        /// </summary>
        private async Task<AwnHeader> ReadHeaderAsync(CancellationToken cancellationToken)
        {
            var header = new AwnHeader();
            try
            {
                m_Debug.WriteLine("CLIENT: Start receiving ...");
                if (await header.LoadFromStreamAsync(m_Stream, cancellationToken).ConfigureAwait(false))
                {
                    return header;
                }

                m_Debug.WriteLine("<RESPONSE>No header received");
                // A missing header is treated like the end of the link: the service disconnects
                // and null is returned below.
                await m_Service.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                await HandleConnectionLostAsync(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await HandleConnectionLostAsync(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await HandleConnectionLostAsync(ex3).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await HandleConnectionLostAsync(ex4).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// True when another block is expected, false after the end block, null when the transfer
        /// failed.
        /// </summary>
        private async Task<bool?> ReceiveBlockAsync(AwnSend send, AwnHeader header, Stream blobStream, CancellationToken cancellationToken)
        {
            try
            {
                // Each block is read against the sequence header that ReceiveFileAsync has already
                // taken off the stream.
                var infoTaskPool = new InfoTaskPool
                {
                    Header = header
                };
                if (await infoTaskPool.LoadFromStreamAsync(m_Stream, false, cancellationToken).ConfigureAwait(false))
                {
                    m_Debug.WriteLine("Received block: " + infoTaskPool?.ToString());
                }
                else
                {
                    // An invalid block is not kept: the stream is out of step, so the link is
                    // closed and the transfer fails.
                    m_Debug.WriteLine("Invalid block: " + infoTaskPool?.ToString(), true);
                    await m_Service.DisconnectAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }

                // The data is written and flushed before the marker check, so the end block's own
                // payload is part of the result.
                await infoTaskPool.WriteDataAsync(blobStream).ConfigureAwait(false);
                await blobStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (infoTaskPool.GetMarker() == InfoTaskPool.ExtraInfo.End)
                {
                    CompleteTransfer(send, blobStream);
                    return false;
                }

                // A ready follows every block except the end one; with blocks A, B and End the
                // peer sees ready (from OpenTargetStreamAsync), A, ready, B, ready, End, and no
                // reply after End.
                await SendReadyAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (SocketException ex)
            {
                await HandleConnectionLostAsync(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await HandleConnectionLostAsync(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await HandleConnectionLostAsync(ex3).ConfigureAwait(false);
            }
            catch (AwnIllegalNumberException ex5)
            {
                // AwnIllegalNumberException is caught only here, while reading a block, and is
                // logged before the link is treated as lost.
                m_Debug.WriteLine("Illegal number: " + ex5.Message);
                await HandleConnectionLostAsync(ex5).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await HandleConnectionLostAsync(ex4).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Ends a complete transfer. In memory mode the stream is cast to MemoryStream and wrapped
        /// into send.Data before it is closed; in file mode send.Data already names the temp file
        /// set by OpenTargetStreamAsync, so only the stream is closed. Only IOException is caught.
        /// </summary>
        private void CompleteTransfer(AwnSend send, Stream blobStream)
        {
            try
            {
                if(m_Service.UseMemory)
                {
                    send.Data = new AwnMemory((MemoryStream)blobStream);
                }

                blobStream.Close();
                blobStream.Dispose();
            }
            catch (IOException ex)
            {
                m_Debug.WriteLine("<TRANSMISSION>File could not be closed: " + ex.Message);
            }
        }

        private async Task<AwnSend> DispatchHeaderAsync(AwnHeader header, CancellationToken cancellationToken)
        {
            AwnSend send = null;
            // A null header from ReadHeaderAsync passes straight through as a null send.
            if (header != null)
            {
                switch (header.Id)
                {
                    case AwnHeaderId.MessageId:
                        // A message never yields a send: ReceiveMessageAsync either throws
                        // AwnMessageException or returns after a handled connection loss.
                        await ReceiveMessageAsync(header, cancellationToken).ConfigureAwait(false);
                        break;
                    case AwnHeaderId.SendId:
                        send = await ReceiveSendAsync(header, cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        m_Debug.WriteLine("Warning: Could not identify header id: " + header);
                        break;
                }
            }

            return send;
        }

        private async Task ReceiveMessageAsync(AwnHeader header, CancellationToken cancellationToken)
        {
            Message = new AwnMessage
            {
                Header = header
            };
            try
            {
                await Message.LoadFromStreamAsync(m_Stream, false, cancellationToken).ConfigureAwait(false);
                // A fatal message closes the link before the exception is raised; other severities
                // leave the link open.
                if (Message.Severity == AwnMessageSeverity.Fatal)
                {
                    await m_Service.DisconnectAsync(cancellationToken);
                }

                // Reached for every message that loaded, so callers learn of messages only through
                // this exception and the Message property.
                throw new AwnMessageException(Message);
            }
            catch (SocketException ex)
            {
                await HandleConnectionLostAsync(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await HandleConnectionLostAsync(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await HandleConnectionLostAsync(ex3).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await HandleConnectionLostAsync(ex4).ConfigureAwait(false);
            }
        }

        private async Task<AwnSend> ReceiveSendAsync(AwnHeader header, CancellationToken cancellationToken)
        {
            var awnSend = new AwnSend
            {
                Header = header
            };
            // Errors while loading the send body are not caught here and pass to the caller of
            // ReceiveAsync.
            await awnSend.LoadFromStreamAsync(m_Stream, false, cancellationToken).ConfigureAwait(false);
            return await ProcessSendAsync(awnSend, cancellationToken).ConfigureAwait(false);
        }

        private async Task<AwnSend> ProcessSendAsync(AwnSend send, CancellationToken cancellationToken)
        {
            // A missing reference gives a null id, which matches no case and falls to default, so
            // such a send is dropped with a warning.
            switch (send.Reference?.Id)
            {
                case AwnReferenceId.File:
                case AwnReferenceId.Document:
                case AwnReferenceId.Picture:
                case AwnReferenceId.Config:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Install:
                case AwnReferenceId.Remote:
                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Customer:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Order:
                    // A file transfer that did not complete gives no send.
                    if ((send.GetDataType() is AwnDataType.File or AwnDataType.EncryptedFile) && !await ReceiveFileAsync(send, cancellationToken).ConfigureAwait(false))
                    {
                        return null;
                    }

                    // Sends with these references whose data is not a file type are returned as
                    // loaded, without reading any blocks.
                    return send;
                case AwnReferenceId.TimeSync:
                    LogResponseTime();
                    return send;
                case AwnReferenceId.Echo:
                    return send;
                default:
                    m_Debug.WriteLine("Warning: Could not identify reference id: " + send.Reference?.Id);
                    return null;
            }
        }

        /// <summary>
        /// True when the end block arrived; a transfer that broke off releases its target.
        /// </summary>
        private async Task<bool> ReceiveFileAsync(AwnSend send, CancellationToken cancellationToken)
        {
            // OpenTargetStreamAsync has already sent the first ready and, if it returns null, has
            // closed the link.
            var blobStream = await OpenTargetStreamAsync(send, send.GetDataType() == AwnDataType.EncryptedFile, cancellationToken).ConfigureAwait(false);
            if (blobStream == null)
            {
                return false;
            }

            var header = await ReadHeaderAsync(cancellationToken).ConfigureAwait(false);
            // Headers with other ids are skipped and the next header is read; the loop ends only
            // on the end block, a failed block, or no header.
            while (header != null && blobStream != null)
            {
                if (header.Id == AwnHeaderId.SeqId)
                {
                    var more = await ReceiveBlockAsync(send, header, blobStream, cancellationToken).ConfigureAwait(false);
                    if (more != true)
                    {
                        if (more == null)
                            blobStream.Dispose();
                        // False from ReceiveBlockAsync means the end block arrived and
                        // CompleteTransfer already closed the stream; null means failure, so the
                        // stream is disposed here instead.
                        return more == false;
                    }
                }

                header = await ReadHeaderAsync(cancellationToken).ConfigureAwait(false);
            }

            // Reached when no header could be read before the end block; the partial target is
            // released and the transfer fails.
            blobStream?.Dispose();
            return false;
        }

        private async Task SendAsync(IAwnObject awnObject, CancellationToken cancellationToken)
        {
            await awnObject.SaveToStreamAsync(m_Stream, true, cancellationToken).ConfigureAwait(false);
            // Flushed at once so the peer receives the object without waiting for later writes.
            await m_Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task SendReadyAsync(CancellationToken cancellationToken)
        {
            // m_Service.InterruptDefinition() is called only when the ready is first built; later
            // readies reuse that result.
            if (m_Ready == null)
            {
                m_Ready = new AwnReady(m_Service.InterruptDefinition())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            // The time is restamped with local time on every send because the same object is
            // reused.
            m_Ready.Header.Time = new AwnDateTime(DateTime.Now);
            await SendAsync(m_Ready, cancellationToken).ConfigureAwait(false);
        }

        private string CreateTempFileName()
        {
            // The GUID keeps each name distinct, so FileMode.Create in OpenTargetStreamAsync
            // starts a new file rather than reusing another transfer's file.
            return "blob_" + Guid.NewGuid().ToString() + ".tmp";
        }

        private async Task<Stream> OpenTargetStreamAsync(AwnSend send, bool encrypted, CancellationToken cancellationToken)
        {
            Stream blobStream = null;
            // Sent before the target is opened, so the peer gets a ready even when opening then
            // fails and the link is closed.
            await SendReadyAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (m_Service.UseMemory)
                {
                    // The previous send.Data is passed into the wrapper, which then replaces it;
                    // the wrapper's MemoryData stream receives the blocks.
                    IAwnMemory memory = encrypted ? new AwnEncryptedMemory(send.Data) : new AwnMemory(send.Data);
                    send.Data = memory;
                    blobStream = memory.MemoryData;
                    m_Debug.WriteLine("Receiving data into memory.");
                }
                else
                {
                    // An empty or nonexistent temp directory is replaced with the system temp
                    // path, and that change is stored on the service for later transfers.
                    if (string.IsNullOrEmpty(m_Service.TempDir) || !Directory.Exists(m_Service.TempDir))
                    {
                        m_Service.TempDir = Path.GetTempPath();
                    }

                    // The separator is always appended, so a TempDir that already ends in one,
                    // such as the value from Path.GetTempPath, gets a doubled separator before
                    // blob_<guid>.tmp.
                    var fileName = m_Service.TempDir + Path.DirectorySeparatorChar + CreateTempFileName();
                    // The caller owns this stream: CompleteTransfer closes it after the end block,
                    // and ReceiveFileAsync disposes it on failure.
                    blobStream = new BufferedStream(new FileStream(fileName, FileMode.Create));
                    IAwnFile file = encrypted ? new AwnEncryptedFile(send.Data) : new AwnFile(send.Data);
                    file.FileName = fileName;
                    send.Data = file;
                    m_Debug.WriteLine("Receiving data into file: " + fileName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Without a target the blocks cannot be taken off the stream, so the link is closed.
                m_Debug.WriteLine(ex.Message);
                blobStream = null;
                await m_Service.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            }

            return blobStream;
        }

        private void LogResponseTime()
        {
            m_Debug.WriteLine("Got new time synchronization.");
        }

        /// <summary>
        /// Every connection-type catch in this class ends here; after it returns, the caller gives
        /// back null, which ReceiveFileAsync turns into false.
        /// </summary>
        private async Task HandleConnectionLostAsync(Exception e)
        {
            m_Debug.WriteLine("<RESPONSE>Connection lost: " + e.Message);
            await m_Service.DisconnectAsync().ConfigureAwait(false);
        }
    }
}
