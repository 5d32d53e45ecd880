/*
 * Drives the reader, PublisherPage, over a Loopback socket pair. The test writes records on the
 * peer end, and the reader decodes them from the library end and either raises service events or
 * answers on the same link. BlockingCollection and ManualResetEventSlim carry results from the
 * reader thread, and every wait is bounded by 5000 ms, so a silent reader fails the test instead
 * of hanging it. Answers are read back by their exact byte counts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using CyneRa.PelleRio;
using CyneRa.Specifications;
using Xunit;

namespace CyneRa.Tests
{
    /// <summary>
    /// The reader on a service that was never opened: the tests begin behind the licence check.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// Header 30 (2 id + 28 time), then reference, operation and data type at 2 each and an
        /// 8-byte length: 44 bytes before the data.
        /// </summary>
        private const int SendHeaderLength = 30 + 2 + 2 + 2 + 8;
        /// <summary>
        /// Header 30, token 32, repeat 2, since 28: 92 bytes.
        /// </summary>
        private const int ReadyLength = 30 + 32 + 2 + 28;

        [Fact]
        public void MessageIsHandedOnAsAnEvent()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            var messages = new BlockingCollection<AwnMessage>();
            service.MessageReceived += (sender, message) => messages.Add(message);
            // The reader is not kept in a variable; constructing it alone must start reading,
            // since nothing else is called on it.
            new PublisherPage(service, pair.Library, new AwnDebug());

            pair.Write(new AwnMessage { Text = "hello netman" });

            Assert.True(messages.TryTake(out var received, 5000));
            Assert.Equal("hello netman", received.Text);
        }

        [Fact]
        public void TimeSyncAndDataSendsAreHandedOnWithReferenceAndBytes()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            var sends = new BlockingCollection<AwnSend>();
            service.SendReceived += (sender, send) => sends.Add(send);
            new PublisherPage(service, pair.Library, new AwnDebug());

            // The trailing bytes become the memory data: two here, three in the next send.
            pair.Write(Loopback.NewSend(AwnReferenceId.TimeSync, AwnOperation.Insert, 1, 2));
            pair.Write(Loopback.NewSend(AwnReferenceId.Config, AwnOperation.Insert, 3, 4, 5));

            // Events must arrive in the order the sends were written.
            Assert.True(sends.TryTake(out var timeSync, 5000));
            Assert.Equal(AwnReferenceId.TimeSync, timeSync.Reference.Id);
            Assert.Equal(new byte[] { 1, 2 }, ((AwnMemory)timeSync.Data).GetData());
            Assert.True(sends.TryTake(out var config, 5000));
            Assert.Equal(AwnReferenceId.Config, config.Reference.Id);
            Assert.Equal(new byte[] { 3, 4, 5 }, ((AwnMemory)config.Data).GetData());
        }

        [Fact]
        public void EchoIsSentBackAsDeleteAndADeleteEchoIsHandedOn()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            var sends = new BlockingCollection<AwnSend>();
            service.SendReceived += (sender, send) => sends.Add(send);
            new PublisherPage(service, pair.Library, new AwnDebug());

            pair.Write(Loopback.NewSend(AwnReferenceId.Echo, AwnOperation.Insert, 7));
            // 44 bytes of fields plus the one data byte sent.
            var answer = pair.Read(new AwnSend(), SendHeaderLength + 1);

            Assert.Equal(AwnHeaderId.SendId, ((AwnHeader)answer.Header).Id);
            Assert.Equal(AwnReferenceId.Echo, answer.Reference.Id);
            Assert.Equal(AwnOperation.Delete, answer.Operation);
            Assert.Equal(new byte[] { 7 }, ((AwnMemory)answer.Data).GetData());
            // The Insert echo is answered on the link but raises no event.
            Assert.Empty(sends);

            // Sending the Delete answer back is what raises the event.
            pair.Write(answer);
            Assert.True(sends.TryTake(out var echo, 5000));
            Assert.Equal(AwnOperation.Delete, echo.Operation);
        }

        [Fact]
        public void HeaderThatCannotBeReadReportsTheLostLinkAndStopsTheReader()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            var lost = new ManualResetEventSlim();
            service.LinkLost += (sender, e) => lost.Set();
            var reader = new PublisherPage(service, pair.Library, new AwnDebug());

            // Three bytes fall short of a 30-byte header, and the shutdown ends the stream, so the
            // header read fails.
            pair.Peer.Write(new byte[3]);
            pair.Peer.Socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);

            Assert.True(lost.Wait(5000));
            Assert.False(reader.IsProcessing());

            // A header of an unknown kind: its body cannot be skipped, so the link counts as lost.
            using var unknown = new Loopback();
            var other = new AwnService();
            var otherLost = new ManualResetEventSlim();
            other.LinkLost += (sender, e) => otherLost.Set();
            new PublisherPage(other, unknown.Library, new AwnDebug());

            // 'X' matches no named header id, and only the header is written, with no body after
            // it.
            new AwnHeader((AwnHeaderId)'X').SaveToStream(unknown.Peer);
            Assert.True(otherLost.Wait(5000));
        }

        [Fact]
        public void FileSendIsAnsweredAndOpensItsTarget()
        {
            var dir = Directory.CreateTempSubdirectory("awn-test").FullName;
            var pairs = new System.Collections.Generic.List<Loopback>();
            try
            {
                // File mode: a temp file in TempDir.
                var service = new AwnService { DId = "client", TempDir = dir };
                pairs.Add(OpenFileTransfer(service));
                // File mode must create exactly one .tmp file in TempDir.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(dir, "*.tmp").Length == 1, 5000));

                // Memory mode: no file.
                var memory = new AwnService { UseMemory = true, TempDir = dir };
                pairs.Add(OpenFileTransfer(memory));
                Thread.Sleep(300);
                // The single file is the one from the first service, so memory mode created none.
                Assert.Single(Directory.GetFiles(dir));

                // A missing TempDir falls back to the system temp folder.
                var before = Directory.GetFiles(Path.GetTempPath(), "*.tmp");
                var fallback = new AwnService { TempDir = Path.Combine(dir, "missing") };
                pairs.Add(OpenFileTransfer(fallback));
                // The service rewrites TempDir itself once the folder is found missing.
                Assert.True(SpinWait.SpinUntil(() => fallback.TempDir == Path.GetTempPath(), 5000));
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(Path.GetTempPath(), "*.tmp").Length > before.Length, 5000));
                foreach (var file in Directory.GetFiles(Path.GetTempPath(), "*.tmp").Except(before))
                    File.Delete(file);

                // A folder that refuses access (sysfs refuses even root): no target, and the
                // reader goes on.
                var refused = new AwnService { TempDir = "/sys" };
                var messages = new BlockingCollection<AwnMessage>();
                refused.MessageReceived += (sender, message) => messages.Add(message);
                pairs.Add(OpenFileTransfer(refused));
                pairs[^1].Write(new AwnMessage { Text = "still reading" });
                // A message handled after the refused target shows the reader kept running.
                Assert.True(messages.TryTake(out _, 5000));
            }
            finally
            {
                // The pairs stay open for the whole test and are closed before the folder is
                // deleted with its contents.
                pairs.ForEach(pair => pair.Dispose());
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Sends a File send and reads the ready notice that answers it; the connection stays open.
        /// </summary>
        private static Loopback OpenFileTransfer(AwnService service)
        {
            var pair = new Loopback();
            new PublisherPage(service, pair.Library, new AwnDebug());

            // An AwnFile makes the send a File type with a length of 0, so no data bytes follow.
            var send = new AwnSend { Operation = AwnOperation.Insert, Data = new AwnFile() };
            send.Reference.Id = AwnReferenceId.Install;
            pair.Write(send);

            // The null token is written as empty text, and the load refills every field from the
            // answer.
            var ready = pair.Read(new AwnReady(null), ReadyLength);
            Assert.Equal(AwnHeaderId.ReadyId, ((AwnHeader)ready.Header).Id);
            // The answer must carry Repeat set to Last.
            Assert.Equal(AwnRepeat.Last, ready.Repeat);
            return pair;
        }
    }
}
