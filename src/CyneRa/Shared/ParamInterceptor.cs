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
        /// CreateError.
        /// </summary>
        private readonly AwnDebug dicInterceptor;
        private readonly Stream m_CodeInterceptor;
        private readonly Stream _ExceptionInterceptor;
        private readonly AwnService regInterceptor;

        private volatile bool m_AccountInterceptor;
        private AwnMessage valueInterceptor;
        private AwnReady m_ListenerInterceptor;
        private Thread observerInterceptor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ParamInterceptor()
        {
            if (RegExceptionCollection.PatchModel(Convert.ToBase64String(typeof(ParamInterceptor).Assembly.GetName().GetPublicKeyToken()), "y2") != "PzzVcNAEwkGVgNGPzD86e0pzdSFDALglIcR1/RLmdDE=")
            {
                while (true)
                {
                    RegExceptionCollection.HaltModel();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool InitError() => m_AccountInterceptor;

        /// <summary>
        /// Does nothing if the flag already has the requested value. Clearing it closes the input
        /// stream, which ends a read the reader thread is blocked in, and then waits at most 500 ms
        /// for that thread to exit. Setting it only raises the flag and starts nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CreateError(bool value)
        {
            if (m_AccountInterceptor == value)
            {
                return;
            }

            m_AccountInterceptor = value;

            if (value)
            {
                return;
            }

            try
            {
                m_CodeInterceptor.Close();
            }
            catch (Exception ex)
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7646) + observerInterceptor?.Name + RegExceptionCollection.CustomizeModel(7658) + ex.Message);
            }

            observerInterceptor?.Join(500);
        }

        /// <summary>
        /// Ends a file transfer. In memory mode the stream must be the MemoryStream made in
        /// FlushError, or the cast throws. Its content is wrapped before the stream is closed.
        /// SelectError then passes the message on, even if closing fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ComputeError(IAwnSend message, Stream stream)
        {
            AwnMemory memory = default;
            try
            {
                if (regInterceptor.UseMemory && stream != null)
                {
                    memory = new AwnMemory((MemoryStream)stream);
                    message.Data = memory;
                }

                stream?.Close();
                stream?.Dispose();
            }
            catch (IOException ex)
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7666) + ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string WriteError()
        {
            // Gives a name that differs on every call, because of the new GUID.
            return RegExceptionCollection.CustomizeModel(7758) + Guid.NewGuid().ToString() + RegExceptionCollection.CustomizeModel(7768);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateError(EndOfStreamException error)
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7780) + error.Message);
            CreateError(false);
            regInterceptor.InsertInterceptor();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NewError(IOException error)
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7812) + error.Message + RegExceptionCollection.CustomizeModel(7840) + (error.InnerException is not null ? error.InnerException.Message : string.Empty));

            // Read the flag before clearing it. Closing the stream in CreateError makes the
            // blocked read fail with an IOException, and that must not be reported to the service
            // as a connection fault.
            bool wasRunning = InitError();
            CreateError(false);
            if (wasRunning)
            {
                regInterceptor.InsertInterceptor();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoginError(NotSupportedException error)
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7850) + error.Message);
            CreateError(false);
            regInterceptor.InsertInterceptor();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssetError(SocketException error)
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7900) + error.Message);
            CreateError(false);
            regInterceptor.InsertInterceptor();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ForgotError(IAwnHeader header)
        {
            var id = header.Id;

            if (id == AwnHeaderId.MessageId)
            {
                AddError(header);
            }
            else if (id == AwnHeaderId.SendId)
            {
                PublishError(header);
            }
            else
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7938) + header);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PatchError(AwnSend message)
        {
            // Messages without a reference are dropped.
            if (message.Reference is null)
            {
                return;
            }

            var referenceId = message.Reference.Id;

            // Reference ids not listed here are dropped without a log entry.
            switch (referenceId)
            {
                case AwnReferenceId.TimeSync:
                    PostError();
                    AwakeError(message);
                    return;
                case AwnReferenceId.VehicleType:
                case AwnReferenceId.Customer:
                case AwnReferenceId.LicensePlate:
                case AwnReferenceId.VehicleIdentificationNumber:
                case AwnReferenceId.Order:
                case AwnReferenceId.Config:
                case (AwnReferenceId)75:
                case (AwnReferenceId)76:
                case (AwnReferenceId)77:
                case AwnReferenceId.Remote:
                case AwnReferenceId.Config2:
                case AwnReferenceId.Install:
                    // File payloads are received chunk by chunk. Other payloads are passed on
                    // directly.
                    if (message.CallError() == AwnDataType.File || message.CallError() == AwnDataType.EncryptedFile)
                    {
                        SelectError(message);
                    }
                    else
                    {
                        AwakeError(message);
                    }
                    return;
                // An echo request is answered by sending the same message back as a Delete. An
                // incoming Delete is taken as the answer to our own echo and is passed on.
                case AwnReferenceId.Echo:
                    if (message.Operation == AwnOperation.Delete)
                    {
                        AwakeError(message);
                        return;
                    }

                    try
                    {
                        message.Operation = AwnOperation.Delete;
                        GetError(message);
                    }
                    catch (AwnIllegalOperationException ex)
                    {
                        dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7990) + ex.Message);
                    }
                    catch (AwnIllegalNumberException ex)
                    {
                        dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7990) + ex.Message);
                    }
                    return;
            }
        }

        /// <summary>
        /// A file message is followed by a run of sequence headers, each with one chunk of the
        /// file. A ready acknowledgement goes out before the first chunk, in FlushError, and after
        /// each accepted chunk. The message is passed on once, even when no chunk arrived, the
        /// target stream could not be opened (its chunks are then read and dropped) or the
        /// transfer broke off. A header of another kind ends the run and is handled after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectError(AwnSend message)
        {
            Stream stream = FlushError(message.CallError() == AwnDataType.EncryptedFile, message);
            IAwnHeader header = SetupError();

            while (header != null && header.Id == AwnHeaderId.SeqId && ExcludeError(header, message, stream))
            {
                header = SetupError();
            }

            // A file target left open by a transfer that broke off is released; a memory target
            // stays readable as the message's data.
            if (!regInterceptor.UseMemory)
            {
                stream?.Dispose();
            }

            AwakeError(message);

            if (header != null && header.Id != AwnHeaderId.SeqId)
            {
                ForgotError(header);
            }
        }

        /// <summary>
        /// Returns true only when another chunk is expected. An InvalidSequence result marks the
        /// last chunk and finishes the transfer. On any caught error it returns false, so the
        /// caller stops reading chunks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ExcludeError(IAwnHeader header, IAwnSend message, Stream stream)
        {
            var patch = new InfoTaskPool { Header = header };

            try
            {
                if (patch.LoadFromStream(m_CodeInterceptor, false))
                {
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8054) + patch);
                }
                else
                {
                    // A chunk that could not be read in full leaves the stream out of step: it is
                    // not written, reading stops and the service resets the connection.
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8082) + patch, true);
                    m_AccountInterceptor = false;
                    regInterceptor.InsertInterceptor();
                    return false;
                }

                if (stream != null)
                {
                    patch.WriteData(stream);
                    stream.Flush();
                }

                if (patch.GetMarker() == InfoTaskPool.ExtraInfo.InvalidSequence)
                {
                    ComputeError(message, stream);
                    return false;
                }

                ReadError();
                return true;
            }
            catch (SocketException ex)
            {
                AssetError(ex);
            }
            catch (EndOfStreamException ex)
            {
                UpdateError(ex);
            }
            catch (IOException ex)
            {
                NewError(ex);
            }
            catch (AwnIllegalNumberException ex)
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8154) + ex.Message);
            }
            catch (NotSupportedException ex2)
            {
                LoginError(ex2);
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddError(IAwnHeader header)
        {
            // Kept in a field, where StartError hands it to the service.
            valueInterceptor = new AwnMessage { Header = header };

            try
            {
                valueInterceptor.LoadFromStream(m_CodeInterceptor, false);
                StartError();
            }
            catch (SocketException ex)
            {
                AssetError(ex);
            }
            catch (EndOfStreamException ex)
            {
                UpdateError(ex);
            }
            catch (IOException ex)
            {
                NewError(ex);
            }
            catch (NotSupportedException ex)
            {
                LoginError(ex);
            }
        }

        /// <summary>
        /// Returns null on any failure. A clean false from LoadFromStream clears the flag directly,
        /// without closing the stream, and asks the service to reset the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IAwnHeader SetupError()
        {
            AwnHeader header = new();

            try
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8176));

                if (!header.LoadFromStream(m_CodeInterceptor))
                {
                    m_AccountInterceptor = false;
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8266));
                    regInterceptor.InsertInterceptor();
                }
                else
                {
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8366) + header + RegExceptionCollection.CustomizeModel(8378));
                    return header;
                }
            }
            catch (SocketException ex)
            {
                AssetError(ex);
            }
            catch (EndOfStreamException ex)
            {
                UpdateError(ex);
            }
            catch (IOException ex)
            {
                NewError(ex);
            }
            catch (NotSupportedException ex)
            {
                LoginError(ex);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PublishError(IAwnHeader header)
        {
            AwnSend patch = new()
            {
                Header = header
            };

            try
            {
                patch.LoadFromStream(m_CodeInterceptor, false);
                PatchError(patch);
            }
            catch (SocketException ex)
            {
                AssetError(ex);
            }
            catch (EndOfStreamException ex)
            {
                UpdateError(ex);
            }
            catch (IOException ex)
            {
                NewError(ex);
            }
            catch (AwnIllegalNumberException ex)
            {
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8424) + ex.Message);
            }
            catch (NotSupportedException ex)
            {
                LoginError(ex);
            }
        }

        /// <summary>
        /// Thread body. Reads and dispatches one header at a time until the flag is cleared. It
        /// always closes the input stream and clears the flag when it leaves, whatever the reason.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FindError()
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8446) + observerInterceptor?.Name);
            try
            {
                while (InitError())
                {
                    IAwnHeader head = SetupError();

                    if (head != null)
                    {
                        ForgotError(head);
                    }
                }
            }
            catch (ThreadAbortException exc)
            {
                dicInterceptor.WriteLine(exc.Message + RegExceptionCollection.CustomizeModel(236) + exc.ExceptionState);
                m_AccountInterceptor = false;
            }
            catch (ObjectDisposedException ex)
            {
                dicInterceptor.WriteLine(ex.Message);
            }
            finally
            {
                try
                {
                    m_CodeInterceptor.Close();
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8466));
                }
                catch (IOException ex)
                {
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(7812) + ex.Message);
                }
                catch (ObjectDisposedException ex2)
                {
                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8522) + ex2.Message);
                }
                dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8576));
                CreateError(false);
            }
        }

        /// <summary>
        /// The acknowledgement object is built once and reused. Only its header time is refreshed
        /// before each send.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadError()
        {
            if (m_ListenerInterceptor == null)
            {
                m_ListenerInterceptor = new AwnReady(regInterceptor.QueryInterceptor())
                {
                    Repeat = AwnRepeat.Last,
                    RepeatSince = (DateTime)new AwnDateTime(AwnDateTimeType.NotUsed)
                };
            }

            m_ListenerInterceptor.Header.Time = new AwnDateTime(DateTime.Now);
            GetError(m_ListenerInterceptor);
        }

        /// <summary>
        /// The object is serialized into a buffer first, so it goes to the output stream in a
        /// single write followed by a flush. The initial capacity of 500 is only a starting size,
        /// and the buffer grows as needed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetError(IAwnObject item)
        {
            MemoryStream buffer = new MemoryStream(500);
            item.SaveToStream(buffer, true);
            buffer.WriteTo(_ExceptionInterceptor);
            _ExceptionInterceptor.Flush();
            buffer.Close();
            buffer.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PostError()
        {
            dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8594));
        }

        /// <summary>
        /// Gives the stream that the chunks are written to and replaces message.Data with a memory
        /// or file holder. It returns null on an IOException, and message.Data may already have
        /// been replaced by then.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Stream FlushError(bool encrypted, IAwnSend message)
        {
            Stream stream = default;
            IAwnMemory memory = default;
            string fileName = default;
            ReadError();
            try
            {
                if (regInterceptor.UseMemory)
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
                    // The fallback to the system temp path is stored back on the service, so later
                    // transfers use it too.
                    if (string.IsNullOrEmpty(regInterceptor.TempDir) || !Directory.Exists(regInterceptor.TempDir))
                    {
                        regInterceptor.TempDir = Path.GetTempPath();
                    }

                    // A new GUID per transfer keeps file names apart. FileMode.Create would
                    // overwrite an existing file of the same name.
                    fileName = regInterceptor.TempDir + Path.DirectorySeparatorChar + WriteError();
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

                    dicInterceptor.WriteLine(RegExceptionCollection.CustomizeModel(8686) + fileName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                dicInterceptor.WriteLine(ex.Message);
                stream = null;
            }
            return stream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InstantiateError()
        {
            // A background thread, so it does not keep the process alive on shutdown.
            observerInterceptor = new Thread(FindError)
            {
                Name = RegExceptionCollection.CustomizeModel(8728) + regInterceptor.DId + RegExceptionCollection.CustomizeModel(3302) + regInterceptor.DLoc,
                IsBackground = true
            };
            observerInterceptor.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AwakeError(IAwnSend message)
        {
            regInterceptor.ReflectInterceptor(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartError()
        {
            regInterceptor.PrepareInterceptor(valueInterceptor);
        }

        internal static bool ReflectClient()
        {
            return true;
        }

        internal static bool LoginClient()
        {
            return false;
        }
    }

}
