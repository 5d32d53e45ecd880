/*
 * Checks that a service whose licence check fails never starts: the reflected mapping call and
 * Open both throw, Active stays false, and afterwards neither a queued send nor incoming bytes are
 * handled on the link.
 */
using System;
using System.Threading;
using CyneRa.PelleRio;
using CyneRa.Watchers;
using Xunit;

namespace CyneRa.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckGivesNoSummaryAndOpenStartsNothing()
        {
            var service = new AwnService();
            Assert.ThrowsAny<Exception>(() => IteratorSystemWatcher.InvokeMapping(typeof(AwnService), service));

            using var pair = new Loopback();
            // The throw from Open must leave Active false.
            Assert.ThrowsAny<Exception>(() => service.Open(pair.Library));
            Assert.False(service.Active);

            // No writer takes the queue, and no reader takes what the other end sends.
            service.Send(new AwnMessage { Text = "queued" });
            pair.Peer.WriteByte(42);
            // Gives any writer or reader time to act before the checks.
            Thread.Sleep(300);
            Assert.False(pair.Peer.DataAvailable);
            // The byte is still waiting on the library end, so nothing consumed it.
            Assert.Equal(42, pair.Library.ReadByte());
        }
    }
}
