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
    internal class ResolverInterceptor
    {
        private readonly IAwnDebug decoratorInterceptor;
        private readonly Stream _FacadeInterceptor;
        private AwnReady paramsInterceptor;
        private readonly AwnAsyncService _PublisherInterceptor;
        internal AwnMessage Message { get; private set; }

        internal async Task<IAwnSend> SearchInterceptor(CancellationToken cancellationToken)
        {
            return await DefineInterceptor(await FillInterceptor(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }

        private async Task<AwnHeader> FillInterceptor(CancellationToken cancellationToken)
        {
            var header = new AwnHeader();
            try
            {
                decoratorInterceptor.WriteLine("CLIENT: Start receiving ...");
                if (await header.LoadFromStreamAsync(_FacadeInterceptor, cancellationToken).ConfigureAwait(false))
                {
                    return header;
                }

                decoratorInterceptor.WriteLine("<RESPONSE>No header received");
                await _PublisherInterceptor.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                await PushModel(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await PushModel(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await PushModel(ex3).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await PushModel(ex4).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// True when another block is expected, false after the end block, null when the transfer
        /// failed.
        /// </summary>
        private async Task<bool?> MoveInterceptor(AwnSend send, AwnHeader header, Stream blobStream, CancellationToken cancellationToken)
        {
            try
            {
                var infoTaskPool = new InfoTaskPool
                {
                    Header = header
                };
                if (await infoTaskPool.LoadFromStreamAsync(_FacadeInterceptor, false, cancellationToken).ConfigureAwait(false))
                {
                    decoratorInterceptor.WriteLine("Received block: " + infoTaskPool?.ToString());
                }
                else
                {
                    // An invalid block is not kept: the stream is out of step, so the link is
                    // closed and the transfer fails.
                    decoratorInterceptor.WriteLine("Invalid block: " + infoTaskPool?.ToString(), true);
                    await _PublisherInterceptor.DisconnectAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }

                await infoTaskPool.WriteDataAsync(blobStream).ConfigureAwait(false);
                await blobStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (infoTaskPool.GetMarker() == InfoTaskPool.ExtraInfo.End)
                {
                    CompareInterceptor(send, blobStream);
                    return false;
                }

                await StopModel(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (SocketException ex)
            {
                await PushModel(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await PushModel(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await PushModel(ex3).ConfigureAwait(false);
            }
            catch (AwnIllegalNumberException ex5)
            {
                decoratorInterceptor.WriteLine("Illegal number: " + ex5.Message);
                await PushModel(ex5).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await PushModel(ex4).ConfigureAwait(false);
            }

            return null;
        }

        private void CompareInterceptor(AwnSend send, Stream blobStream)
        {
            try
            {
                if(_PublisherInterceptor.UseMemory)
                {
                    var awnMemory = new AwnMemory((MemoryStream)blobStream);
                    send.Data = awnMemory;
                }

                blobStream.Close();
                blobStream.Dispose();
            }
            catch (IOException ex)
            {
                decoratorInterceptor.WriteLine("<TRANSMISSION>File could not be closed: " + ex.Message);
            }
        }

        private async Task<AwnSend> DefineInterceptor(AwnHeader header, CancellationToken cancellationToken)
        {
            AwnSend send = null;
            if (header != null)
            {
                switch (header.Id)
                {
                    case AwnHeaderId.MessageId:
                        await MapInterceptor(header, cancellationToken).ConfigureAwait(false);
                        break;
                    case AwnHeaderId.SendId:
                        send = await CallInterceptor(header, cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        decoratorInterceptor.WriteLine("Warning: Could not identify header id: " + header);
                        break;
                }
            }

            return send;
        }

        private async Task MapInterceptor(AwnHeader header, CancellationToken cancellationToken)
        {
            Message = new AwnMessage
            {
                Header = header
            };
            try
            {
                await Message.LoadFromStreamAsync(_FacadeInterceptor, false, cancellationToken).ConfigureAwait(false);
                if (Message.Severity == AwnMessageSeverity.Fatal)
                {
                    await _PublisherInterceptor.DisconnectAsync(cancellationToken);
                }

                throw new AwnMessageException(Message);
            }
            catch (SocketException ex)
            {
                await PushModel(ex).ConfigureAwait(false);
            }
            catch (EndOfStreamException ex2)
            {
                await PushModel(ex2).ConfigureAwait(false);
            }
            catch (IOException ex3)
            {
                await PushModel(ex3).ConfigureAwait(false);
            }
            catch (NotSupportedException ex4)
            {
                await PushModel(ex4).ConfigureAwait(false);
            }
        }

        private async Task<AwnSend> CallInterceptor(AwnHeader header, CancellationToken cancellationToken)
        {
            var awnSend = new AwnSend
            {
                Header = header
            };
            await awnSend.LoadFromStreamAsync(_FacadeInterceptor, false, cancellationToken).ConfigureAwait(false);
            return await ConnectInterceptor(awnSend, cancellationToken).ConfigureAwait(false);
        }

        private async Task<AwnSend> ConnectInterceptor(AwnSend send, CancellationToken cancellationToken)
        {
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
                    if ((send.CallError() is AwnDataType.File or AwnDataType.EncryptedFile) && !await ResolveInterceptor(send, cancellationToken).ConfigureAwait(false))
                    {
                        return null;
                    }

                    return send;
                case AwnReferenceId.TimeSync:
                    SortModel();
                    return send;
                case AwnReferenceId.Echo:
                    return send;
                default:
                    decoratorInterceptor.WriteLine("Warning: Could not identify reference id: " + send.Reference?.Id);
                    return null;
            }
        }

        /// <summary>
        /// True when the end block arrived; a transfer that broke off releases its target.
        /// </summary>
        private async Task<bool> ResolveInterceptor(AwnSend send, CancellationToken cancellationToken)
        {
            var blobStream = await SetModel(send, send.CallError() == AwnDataType.EncryptedFile, cancellationToken).ConfigureAwait(false);
            if (blobStream == null)
            {
                return false;
            }

            var header = await FillInterceptor(cancellationToken).ConfigureAwait(false);
            while (header != null && blobStream != null)
            {
                if (header.Id == AwnHeaderId.SeqId)
                {
                    var more = await MoveInterceptor(send, header, blobStream, cancellationToken).ConfigureAwait(false);
                    if (more != true)
                    {
                        if (more == null)
                            blobStream.Dispose();
                        return more == false;
                    }
                }

                header = await FillInterceptor(cancellationToken).ConfigureAwait(false);
            }

            blobStream?.Dispose();
            return false;
        }

        private async Task RevertInterceptor(IAwnObject awnObject, CancellationToken cancellationToken)
        {
            await awnObject.SaveToStreamAsync(_FacadeInterceptor, true, cancellationToken).ConfigureAwait(false);
            await _FacadeInterceptor.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task StopModel(CancellationToken cancellationToken)
        {
            if (paramsInterceptor == null)
            {
                paramsInterceptor = new AwnReady(_PublisherInterceptor.InterruptDefinition())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = (DateTime)new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            paramsInterceptor.Header.Time = new AwnDateTime(DateTime.Now);
            await RevertInterceptor(paramsInterceptor, cancellationToken).ConfigureAwait(false);
        }

        private string DeleteModel()
        {
            return "blob_" + Guid.NewGuid().ToString() + ".tmp";
        }

        private async Task<Stream> SetModel(AwnSend send, bool encrypted, CancellationToken cancellationToken)
        {
            Stream blobStream = null;
            await StopModel(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_PublisherInterceptor.UseMemory)
                {
                    IAwnMemory memory = encrypted ? new AwnEncryptedMemory(send.Data) : new AwnMemory(send.Data);
                    send.Data = memory;
                    blobStream = memory.MemoryData;
                    decoratorInterceptor.WriteLine("Receiving data into memory.");
                }
                else
                {
                    if (string.IsNullOrEmpty(_PublisherInterceptor.TempDir) || !Directory.Exists(_PublisherInterceptor.TempDir))
                    {
                        _PublisherInterceptor.TempDir = Path.GetTempPath();
                    }

                    var fileName = _PublisherInterceptor.TempDir + Path.DirectorySeparatorChar + DeleteModel();
                    blobStream = new BufferedStream(new FileStream(fileName, FileMode.Create));
                    IAwnFile file = encrypted ? new AwnEncryptedFile(send.Data) : new AwnFile(send.Data);
                    file.FileName = fileName;
                    send.Data = file;
                    decoratorInterceptor.WriteLine("Receiving data into file: " + fileName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Without a target the blocks cannot be taken off the stream, so the link is closed.
                decoratorInterceptor.WriteLine(ex.Message);
                blobStream = null;
                await _PublisherInterceptor.DisconnectAsync(cancellationToken).ConfigureAwait(false);
            }

            return blobStream;
        }

        private void SortModel()
        {
            decoratorInterceptor.WriteLine("Got new time synchronization.");
        }

        private async Task PushModel(Exception e)
        {
            decoratorInterceptor.WriteLine("<RESPONSE>Connection lost: " + e.Message);
            await _PublisherInterceptor.DisconnectAsync().ConfigureAwait(false);
        }
    }
}
