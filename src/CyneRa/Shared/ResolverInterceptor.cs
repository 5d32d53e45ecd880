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

        private async Task<bool> MoveInterceptor(AwnSend send, AwnHeader header, Stream blobStream, CancellationToken cancellationToken)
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
                    decoratorInterceptor.WriteLine("Invalid block: " + infoTaskPool?.ToString(), true);
                }

                await infoTaskPool.DestroyDefinition(blobStream).ConfigureAwait(false);
                await blobStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (infoTaskPool.CollectDefinition() == InfoTaskPool.ExtraInfo.End)
                {
                    CompareInterceptor(send, blobStream);
                    return false;
                }

                StopModel(cancellationToken);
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
            }
            catch (NotSupportedException ex4)
            {
                await PushModel(ex4).ConfigureAwait(false);
            }

            return false;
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
                    if (send.CallError() is AwnDataType.File or AwnDataType.EncryptedFile)
                    {
                        await ResolveInterceptor(send, cancellationToken).ConfigureAwait(false);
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

        private async Task ResolveInterceptor(AwnSend send, CancellationToken cancellationToken)
        {
            var blobStream = SetModel(send, send.CallError() == AwnDataType.EncryptedFile, cancellationToken);
            var header = await FillInterceptor(cancellationToken).ConfigureAwait(false);
            while (header != null && blobStream != null)
            {
                if (header.Id == AwnHeaderId.SeqId)
                {
                    if (!await MoveInterceptor(send, header, blobStream, cancellationToken).ConfigureAwait(false))
                    {
                        break;
                    }
                }

                header = await FillInterceptor(cancellationToken).ConfigureAwait(false);
            }
        }

        private async void RevertInterceptor(IAwnObject awnObject, CancellationToken cancellationToken)
        {
            await awnObject.SaveToStreamAsync(_FacadeInterceptor, true, cancellationToken).ConfigureAwait(false);
            await _FacadeInterceptor.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private void StopModel(CancellationToken cancellationToken)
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
            RevertInterceptor(paramsInterceptor, cancellationToken);
        }

        private string DeleteModel()
        {
            return "blob_" + Guid.NewGuid().ToString() + ".tmp";
        }

        private Stream SetModel(AwnSend send, bool encrypted, CancellationToken cancellationToken)
        {
            Stream blobStream = null;
            StopModel(cancellationToken);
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
            catch (IOException ex)
            {
                decoratorInterceptor.WriteLine(ex.Message);
                blobStream = null;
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
