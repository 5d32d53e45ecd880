using System.IO;
using System.Threading;
using CyneRa.PelleRio;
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
        private const int MessageHeaderLength = 30 + 8;

        [Fact]
        public void QueuedObjectsReachTheOtherEndInOrder()
        {
            using var pair = new Loopback();
            var service = new AwnService();
            new ClassSchemaWatcher(service, pair.Library, service.Queue, new AwnDebug());

            service.Send(new AwnMessage { Text = "one" });
            service.Send(new AwnMessage { Text = "two" });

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
            writer.ForgotPredicate(false);

            for (var i = 0; i < 3; i++)
                Assert.Equal("m" + i, pair.Read(new AwnMessage(), MessageHeaderLength + 4).Text);
            Assert.Equal(0, pair.Peer.Read(new byte[1]));
        }

        [Fact]
        public void FailedWriteIsRetriedUntilTheLinkIsReportedLost()
        {
            using var pair = new Loopback();
            var service = new AwnService { Active = true };
            var writer = new ClassSchemaWatcher(service, pair.Library, service.Queue, new AwnDebug());

            pair.Peer.Socket.LingerState = new System.Net.Sockets.LingerOption(true, 0);
            pair.Peer.Close();
            Thread.Sleep(200);
            service.Send(new AwnMessage { Text = "lost" });
            Thread.Sleep(300);

            Assert.True(writer.RegisterPredicate());
            Assert.True(service.Active);

            service.EnablePage();
            Assert.True(SpinWait.SpinUntil(() => !writer.RegisterPredicate(), 5000));
            Assert.False(service.Active);
        }
    }
}
