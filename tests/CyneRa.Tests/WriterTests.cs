/*
 * Drives the writer, ClassSchemaWatcher, which takes objects from the service queue and writes
 * them to a stream, against a Loopback pair or a stream whose every write fails. The cases cover
 * ordered delivery, draining before close on stop, retrying a failed write until the link is
 * reported lost, and a queue Take woken by Dispose. Timing is bounded by sleeps and 5000 ms waits.
 */
using System;
using System.IO;
using System.Threading;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;
using PelleRio.Net.Collections;
using PelleRio.Net.Watchers;
using Xunit;

namespace CyneRa.Tests
{
    /// <summary>
    /// The writer and its queue on a service that was never opened: the tests begin behind the
    /// licence check.
    /// </summary>
    public class WriterTests
    {
        /// <summary>
        /// A 30-byte header plus the 8-byte length, before two bytes per character.
        /// </summary>
        private const int MessageHeaderLength = 30 + 8;

        [Fact]
        public void QueuedObjectsReachTheOtherEndInOrder()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            new ClassSchemaWatcher(service, pair.Library, service.Queue, new AwnDebug());

            service.Send(new AwnMessage { Text = "one" });
            service.Send(new AwnMessage { Text = "two" });

            // "one" is 3 characters, so 6 bytes of text.
            Assert.Equal("one", pair.Read(new AwnMessage(), MessageHeaderLength + 6).Text);
            Assert.Equal("two", pair.Read(new AwnMessage(), MessageHeaderLength + 6).Text);
        }

        [Fact]
        public void StoppingLetsTheQueueDrainThenClosesTheStream()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            var writer = new ClassSchemaWatcher(service, pair.Library, service.Queue, new AwnDebug());

            for (var i = 0; i < 3; i++)
                service.Send(new AwnMessage { Text = "m" + i });
            // Stop is requested right after queueing, yet all three messages must still arrive.
            writer.SetRunning(false);

            for (var i = 0; i < 3; i++)
                Assert.Equal("m" + i, pair.Read(new AwnMessage(), MessageHeaderLength + 4).Text);
            // A read of 0 bytes is end of stream, so the writer closed its end after the drain.
            Assert.Equal(0, pair.Peer.Read(new byte[1]));
        }

        [Fact]
        public void FailedWriteIsRetriedUntilTheLinkIsReportedLost()
        {
            using var pair = new Loopback();
            var service = new AwnService { Active = true };
            var writer = new ClassSchemaWatcher(service, pair.Library, service.Queue, new AwnDebug());

            // A zero linger makes Close send a reset, so later writes on the library end fail
            // instead of being buffered.
            pair.Peer.Socket.LingerState = new System.Net.Sockets.LingerOption(true, 0);
            pair.Peer.Close();
            Thread.Sleep(200);
            service.Send(new AwnMessage { Text = "lost" });
            Thread.Sleep(300);

            // After a failed write the writer keeps running and the service stays active: it
            // retries rather than give up.
            Assert.True(writer.IsRunning());
            Assert.True(service.Active);

            // Reporting the link lost is what stops the writer and clears Active.
            service.OnLinkLost();
            Assert.True(SpinWait.SpinUntil(() => !writer.IsRunning(), 5000));
            Assert.False(service.Active);
        }

        [Fact]
        public void FailedWriteIsRetriedAfterAPauseAndAStoppedWriterGivesUp()
        {
            var service = new AwnService { Active = true };
            var stream = new BrokenStream();
            var writer = new ClassSchemaWatcher(service, stream, service.Queue, new AwnDebug());

            service.Send(new AwnMessage { Text = "one" });
            service.Send(new AwnMessage { Text = "two" });
            Thread.Sleep(300);
            // At least one attempt, yet no tight loop in 300 ms, so retries are paced.
            Assert.InRange(stream.Writes, 1, 10);

            writer.SetRunning(false);
            // A stopped writer disposes its stream, which sets Closed.
            Assert.True(SpinWait.SpinUntil(() => stream.Closed, 5000));
        }

        [Fact]
        public void DisposingTheQueueWakesAWaitingWriter()
        {
            var queue = new StatePredicate(new AwnDebug());
            // Starts non-null, so the null check afterwards proves Take itself returned null.
            IAwnObject taken = new AwnMessage();
            var consumer = new Thread(() => taken = queue.Take()) { IsBackground = true };
            consumer.Start();
            // Lets the consumer block in Take before the queue is disposed.
            Thread.Sleep(200);

            queue.Dispose();

            // Dispose must wake the blocked Take within 5 s.
            Assert.True(consumer.Join(5000));
            Assert.Null(taken);
        }

        /// <summary>
        /// A link that is broken for good: every write fails.
        /// </summary>
        private sealed class BrokenStream : Stream
        {
            /// <summary>
            /// Counted with Interlocked, because the writer thread increments it while the test
            /// reads it.
            /// </summary>
            internal int Writes;
            /// <summary>
            /// Volatile, so the test's spin loop sees the writer thread's write.
            /// </summary>
            internal volatile bool Closed;

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
            {
                Interlocked.Increment(ref Writes);
                // The count rises before the throw, so failed attempts are counted too.
                throw new IOException("broken link");
            }

            protected override void Dispose(bool disposing)
            {
                // Marks that the owner disposed the stream.
                Closed = true;
                base.Dispose(disposing);
            }
        }
    }
}
