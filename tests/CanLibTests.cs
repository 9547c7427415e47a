/*
 * xUnit tests for the CAN library that need no CAN hardware. They cover id and message formatting,
 * little-endian reads from CanMessageEventArgs, option handling on the default device, send checks
 * and echo, event delivery through a SynchronizationContext, and that Stop ends the receive thread
 * of both the SocketCan driver and the PEAK driver. A missing interface name makes socket setup
 * fail, and the PEAK driver is created by reflection. The assembly attribute turns off parallel
 * test runs.
 */
using de.fenletec.canlibcore;
using System;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class CanLibTests
    {
        [Fact]
        public void FormatsIdsAndMessages()
        {
            // Standard ids print as four hex digits and extended ones as eight plus x; bits 30 and
            // 29 add the R and E prefixes while the id keeps four digits.
            Assert.Equal("0123", 0x123u.FormatCanId());
            Assert.Equal("00000123x", 0x80000123u.FormatCanId());
            Assert.Equal("R0123", 0x40000123u.FormatCanId());
            Assert.Equal("ER0123", 0x60000123u.FormatCanId());
            // Data bytes follow # as dot-separated hex; null data prints nothing after #.
            Assert.Equal("0123#01.AB", new byte[] { 0x01, 0xAB }.FormatCanMessage(0x123));
            Assert.Equal("0123#", ((byte[])null).FormatCanMessage(0x123));
        }

        [Fact]
        public void MessageReadsLittleEndianAndShortFramesReadZero()
        {
            // Five data bytes on an extended id; the time's 89 ms shows as .089 in ToString.
            var e = new CanMessageEventArgs(new DateTime(2024, 1, 2, 13, 5, 7, 89), 0x80000005, new byte[] { 0x01, 0x02, 0x03, 0x04, 0xFF });
            Assert.Equal(0x0201, e.ReadUInt16(0));
            Assert.Equal(0x04030201u, e.ReadUInt32(0));
            // Bytes 3 and 4 are 0x04 and 0xFF, which read little-endian as 0xFF04, that is -252.
            Assert.Equal(-252, e.ReadInt16(3));
            // A read that would run past the end yields 0, not a partial value: offset 2 needs
            // bytes 2 to 5, but only bytes 2 to 4 exist.
            Assert.Equal(0u, e.ReadUInt32(2));
            Assert.Equal(0, e.ReadByte(5));
            Assert.True(e.Extended);
            Assert.False(e.RemoteRequest);
            Assert.Equal("13:05:07.089 00000005x#01.02.03.04.FF", e.ToString());

            // Null data marks a remote request; an empty array, checked below, does not.
            var remote = new CanMessageEventArgs(DateTime.Now, 0x123, null);
            Assert.True(remote.RemoteRequest);
            Assert.Equal(0, remote.ReadUInt16(0));
            Assert.Equal(0, remote.Length);
            Assert.False(new CanMessageEventArgs(DateTime.Now, 0x123, new byte[0]).RemoteRequest);
        }

        [Fact]
        public void LinuxDeviceIsCan0AndKeepsItsOptions()
        {
            using (var can = CanDevice.Create())
            {
                Assert.Equal("can0", can.Device);
                can.SetOption(CanDeviceOption.Baudrate, 125000);
                Assert.Equal(125000, can[CanDeviceOption.Baudrate]);
                can.SetOption(CanDeviceOption.Device, "can1");
                Assert.Equal("can1", can.Device);
                // MaxTxRetries is not stored and always reads 0.
                Assert.Equal(0, can.GetOption(CanDeviceOption.MaxTxRetries));
            }
        }

        [Fact]
        public void SendMessageChecksRangeAndLengthAndEchoesWithoutThrowingOnAFailedWrite()
        {
            // Start is never called, so no socket is open: every write fails and raises Error,
            // while the echo still arrives.
            using (var can = CanDevice.Create("nosuchcan9"))
            {
                CanMessageEventArgs echo = null;
                CanErrorEventArgs error = null;
                can.MessageReceived += (s, e) => echo = e;
                can.Error += (s, e) => error = e;

                Assert.Throws<InvalidOperationException>(() => can.SendMessage(0x123, new byte[9]));
                // 0x800 is one past the 11-bit range; 0xA0000000 has bit 31 set, which leaves
                // 0x20000000, one past the 29-bit range.
                Assert.Throws<InvalidOperationException>(() => can.SendMessage(0x800, 1));
                Assert.Throws<InvalidOperationException>(() => can.SendMessage(0xA0000000, 1));
                // A rejected send throws before the echo step, so no echo was raised.
                Assert.Null(echo);

                // 0x800 is valid as an extended id, and the echo keeps bit 31 in Id.
                can.SendMessage(0x80000800, 1, 2);
                Assert.Equal(0x80000800u, echo.Id);
                Assert.Equal(new byte[] { 1, 2 }, echo.Data);
                // Error was raised synchronously because no context is set.
                Assert.Equal(CanError.DriverError, error.Error);

                can.RemoteRequest(0x7FF);
                Assert.Equal(0x7FFu, echo.Id);
                Assert.True(echo.RemoteRequest);
            }
        }

        [Fact]
        public void EventsGoThroughTheSynchronizationContext()
        {
            using (var can = CanDevice.Create())
            {
                var context = new QueueingContext();
                can.SetOption(CanDeviceOption.SynchronizationContext, context);
                CanMessageEventArgs echo = null;
                can.MessageReceived += (s, e) => echo = e;
                // With no data arguments, params gives an empty array rather than null, so this is
                // a data frame of length 0.
                can.SendMessage(0x123);
                // Post only queued the echo; it is delivered when RunAll empties the queue.
                Assert.Null(echo);
                context.RunAll();
                Assert.Equal(0x123u, echo.Id);
            }
        }

        [Fact]
        public void StartOnAMissingInterfaceRaisesError()
        {
            using (var can = CanDevice.Create("nosuchcan9"))
            using (var raised = new ManualResetEventSlim())
            {
                CanErrorEventArgs error = null;
                can.Error += (s, e) => { error = e; raised.Set(); };
                can.Start();
                // Setup fails on the receive thread; the test waits up to five seconds for the
                // Error raised there.
                Assert.True(raised.Wait(5000));
                // Read before Stop, because Stop sets receiveThread to null.
                var thread = ReceiveThread(can);
                can.Stop();
                // Stop joins the thread, so it has ended by now even though it was in its
                // five-second retry wait.
                Assert.False(thread.IsAlive);
                Assert.Equal(CanError.Exception, error.Error);
                Assert.IsType<CanException>(error.Exception);
            }
        }

        [Fact]
        public void PeakAdapterSendsExtendedRemoteFramesAndEndsItsThreadOnStop()
        {
            // The driver is created by reflection from its full type name, with a single null
            // constructor argument.
            var type = typeof(CanDevice).Assembly.GetType("de.fenletec.canlibcore.windows.peak.PeakCanWindows");
            using (var can = (ICanDevice)Activator.CreateInstance(type, new object[] { null }))
            {
                CanMessageEventArgs echo = null;
                can.MessageReceived += (s, e) => echo = e;
                // The echo keeps bit 31 in Id and carries null data for the remote request.
                can.RemoteRequest(0x80000123);
                Assert.Equal(0x80000123u, echo.Id);
                Assert.True(echo.RemoteRequest);

                can.Start();
                var thread = ReceiveThread(can);
                can.Stop();
                Assert.False(thread.IsAlive);
            }
        }

        /// <summary>
        /// Reads the private receiveThread field by name, so both drivers must keep that field
        /// name.
        /// </summary>
        private static Thread ReceiveThread(ICanDevice can)
            => (Thread)can.GetType().GetField("receiveThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(can);

        /// <summary>
        /// Queues posted callbacks instead of running them, so a test decides when events are
        /// delivered.
        /// </summary>
        private class QueueingContext : SynchronizationContext
        {
            private readonly System.Collections.Generic.Queue<Action> _posted = new System.Collections.Generic.Queue<Action>();

            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue(() => d(state));

            public void RunAll()
            {
                while (_posted.Count > 0)
                    _posted.Dequeue()();
            }
        }
    }
}
