/*
 * TestBus implements ICanDevice. It records every sent frame, passes each one to an optional
 * Device callback, and raises MessageReceived synchronously from Receive. The RfidTaster tests
 * check how commands are encoded into frames and how status, option, card, SID and version frames
 * are decoded. The RfidService tests check device discovery, dropping of silent devices, and
 * flashing against simulated devices. Those devices answer update-mode and CRC requests from the
 * frames actually sent.
 */
using de.fenletec.canlibcore;
using de.fenletec.fwtools;
using de.fenletec.RFIDTaster;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace tests
{
    /// <summary>Stands in for the bus: records what is sent and delivers frames from devices.</summary>
    public class TestBus : ICanDevice
    {
        /// <summary>
        /// Sends are locked because flashing runs on async tasks; tests read Sent only after that
        /// work has ended.
        /// </summary>
        public readonly List<(uint Id, byte[] Data)> Sent = new List<(uint, byte[])>();
        public Action<uint, byte[]> Device;
        public event EventHandler<CanMessageEventArgs> MessageReceived;
        /// <summary>
        /// Handlers added to Error are discarded, so it never fires.
        /// </summary>
        public event EventHandler<CanErrorEventArgs> Error { add { } remove { } }

        public void Receive(uint id, params byte[] data) => Receive(DateTime.Now, id, data);
        /// <summary>
        /// Handlers run on the caller's thread before Receive returns, which lets the tests assert
        /// right after a Receive call.
        /// </summary>
        public void Receive(DateTime time, uint id, params byte[] data) => MessageReceived?.Invoke(this, new CanMessageEventArgs(time, id, data));

        public void SendMessage(uint id, params byte[] data)
        {
            lock (Sent)
                Sent.Add((id, data));
            // The callback runs after the frame is recorded, and may call Receive to answer before
            // SendMessage returns.
            Device?.Invoke(id, data);
        }

        /// <summary>
        /// Enumerable.Last throws InvalidOperationException when nothing has been sent.
        /// </summary>
        public (uint Id, byte[] Data) Last => Sent.Last();
        public void Start() { }
        public void Stop() { }
        public void SetOption(CanDeviceOption canOption, object value) { }
        public object GetOption(CanDeviceOption option) => null;
        public void Dispose() { }
    }

    public class RfidTasterTests
    {
        private readonly TestBus bus = new TestBus();

        private static byte[] Bytes(params int[] values) => values.Select(v => (byte)v).ToArray();

        private void AssertLast(uint id, params int[] data)
        {
            Assert.Equal(id, bus.Last.Id);
            Assert.Equal(Bytes(data), bus.Last.Data);
        }

        [Fact]
        public void CommandsPutTargetCommandAndArgumentsOnTheBus()
        {
            var taster = new RfidTaster(bus, 0x123);
            taster.Signal(2, Times._300_msec, Times._100_msec, LedColor.Blue, Pitch.C6, LedColor.Black);
            // Commands go out on 0x700. Bytes 0–3 hold the target id little-endian (0x123 gives 23
            // 01 00 00), and byte 4 holds the command.
            AssertLast(0x700u, 0x23, 0x01, 0, 0, 0x16, 0xA2, 0x46, 0x03);
            // A count of 16 is outside the accepted range.
            Assert.Throws<ArgumentOutOfRangeException>(() => taster.Signal(16));

            taster.SetOptions(mifare: true, rfidBeep: true, em4100: true);
            Assert.Equal(Bytes(0x23, 0x01, 0, 0, 0x07, 0x45, 0x00), bus.Last.Data);
            // Settings are updated from the options just sent, without waiting for a reply.
            Assert.Equal(Options.EM4100 | Options.Mifare | Options.RfidSignal, taster.Settings);

            // The index sits in byte 4's low nibble (0x22, 0x31, 0x43). The colour 0x12FF8000
            // sends only its lower three bytes, FF 80 00, while the frequency 0x1234 goes out
            // little-endian as 34 12.
            taster.SetSignalColor((char)2, 0x12FF8000);
            Assert.Equal(Bytes(0x23, 0x01, 0, 0, 0x22, 0xFF, 0x80, 0x00), bus.Last.Data);
            taster.SetBeepFrequency((char)1, 0x1234);
            Assert.Equal(Bytes(0x23, 0x01, 0, 0, 0x31, 0x34, 0x12), bus.Last.Data);
            taster.SetSignalTime((char)3, 5);
            Assert.Equal(Bytes(0x23, 0x01, 0, 0, 0x43, 0x05, 0x00), bus.Last.Data);

            var extended = new RfidTaster(bus, 0x80000005);
            extended.SendEraseSector(0x08010000);
            // Id 0x80000005 puts 05 00 00 80 in the target bytes. Erase uses 0x706, with the
            // address little-endian in bytes 4–7.
            AssertLast(0x706u, 0x05, 0, 0, 0x80, 0x00, 0x00, 0x01, 0x08);
            extended.SendWriteFlash(5, 0xAA, 0xBB, broadCast: true);
            // A broadcast write on 0x707 uses target 0. Bytes 4–5 carry 5, followed by the two
            // data bytes.
            AssertLast(0x707u, 0, 0, 0, 0, 0x05, 0x00, 0xAA, 0xBB);
            Assert.Equal("#5x", extended.ToString());
        }

        [Fact]
        public void StatusSetsModeAndAsksForOptionsUntilTheyCome()
        {
            var taster = new RfidTaster(bus, 0x123);
            var changed = new List<string>();
            taster.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            var getOptions = Bytes(0x23, 0x01, 0, 0, (int)Command.cmdGetOptions);

            // The frame's last two bytes, 39 30, read little-endian as 0x3039, which is 12345.
            // While the flashing flag is set, no options request goes out.
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x01, 0x00, 1, 0, 1, 0, 0x39, 0x30)));
            Assert.True(taster.FwUpdateFlashing);
            Assert.Equal(OperatingMode.Application, taster.Mode);
            Assert.Equal(12345, taster.ProjectId);
            Assert.Empty(bus.Sent);

            // Each status frame sent while options are unknown asks again, so two frames give two
            // cmdGetOptions requests.
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x01, 0x00, 0, 0, 1, 0)));
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x01, 0x00, 0, 0, 1, 0)));
            Assert.Equal(2, bus.Sent.Count(f => f.Data.SequenceEqual(getOptions)));
            Assert.Equal(0, taster.ProjectId);

            // The options reply 04 01 sets Mifare and Hitag2Crypto, after which status frames no
            // longer ask (still 2 sent).
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x05, 0x00, 0x04, 0x01)));
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x01, 0x00, 0, 0, 1, 0)));
            Assert.Equal(2, bus.Sent.Count);
            Assert.Equal(Options.Mifare | Options.Hitag2Crypto, taster.Settings);
            // Properties are expected in exactly this order: "Mode" and "RfidTest" appear once
            // each, while "FwUpdateFlashing" and "ProjectId" appear on both changes.
            Assert.Equal(new[] { "FwUpdateFlashing", "Mode", "RfidTest", "ProjectId", "FwUpdateFlashing", "ProjectId", "Settings" }, changed);
        }

        [Fact]
        public void CardReadsSidSlicesAndVersionsAreDecoded()
        {
            var taster = new RfidTaster(bus, 0x123);
            RfidEventArgs card = null;
            taster.RfidReceived += (s, e) => card = e;
            var changed = new List<string>();
            taster.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // The card id arrives reversed: C3 B2 A1 04 becomes 04 A1 B2 C3, which reads as
            // 0x04A1B2C3.
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x20, 0xC3, 0xB2, 0xA1, 0x04)));
            Assert.Equal(ClientEvent.Mifare, card.Type);
            Assert.Equal(Bytes(0x04, 0xA1, 0xB2, 0xC3), card.Id);
            Assert.Equal(0x04A1B2C3ul, card.ToNumber());
            Assert.Same(taster, card.Origin);

            // Slice k carries two bytes for bits 16k to 16k+15, low byte first. The repeated slice
            // 1 replaces 0x2111 with 0x6655, giving 0x2313_2212_6655_2010 over five frames with
            // one SID notification.
            for (int slice = 3; slice >= 0; slice--)
                taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x09, slice, 0x10 + slice, 0x20 + slice)));
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x09, 1, 0x55, 0x66)));
            Assert.Equal(0x2313_2212_6655_2010ul, taster.SID);
            Assert.Equal(new[] { "SID" }, changed);

            // Three little-endian UInt16 values are read in order: bootloader 100, firmware 101,
            // hardware 3.
            taster.HandleCanMessage(new CanMessageEventArgs(DateTime.Now, 0x123, Bytes(0x02, 0x00, 100, 0, 101, 0, 3, 0)));
            Assert.Equal((100, 101, 3), (taster.BlVersion, taster.FwVersion, taster.HwVersion));
        }

        [Fact]
        public async Task ServiceAddsEachNewIdOnceAndDropsSilentDevices()
        {
            using (var service = new RfidService(bus))
            {
                var added = new List<RfidTaster>();
                var lost = new TaskCompletionSource<RfidTaster>();
                service.NewDevice += added.Add;
                service.LostDevice += d => lost.TrySetResult(d);

                // The version frame comes before the status frame from 0x123, yet the device that
                // is reported carries FwVersion 2.
                bus.Receive(0x123, 0x02, 0x00, 1, 0, 2, 0, 3, 0);
                bus.Receive(0x123, 0x01, 0x00, 0, 0, 0, 0);
                // Frames on the command ids 0x700–0x707 do not create devices, but the extended id
                // 0x80000700 does.
                for (uint id = 0x700; id <= 0x707; id++)
                    bus.Receive(id, 0, 0, 0, 0, 0x09);
                bus.Receive(0x80000700, 0x01, 0x00, 0, 0, 0, 0);

                Assert.Equal(new uint[] { 0x123, 0x80000700 }, added.Select(d => d.Id));
                Assert.Equal(2, service.Devices[0x123].FwVersion);

                // A status timestamped 10 seconds in the past marks the device as silent, and the
                // test waits up to 5 seconds for LostDevice.
                bus.Receive(DateTime.Now.AddSeconds(-10), 0x456, 0x01, 0x00, 0, 0, 0, 0);
                Assert.Equal(0x456u, (await lost.Task.WaitAsync(TimeSpan.FromSeconds(5))).Id);
                Assert.False(service.Devices.ContainsKey(0x456));
            }
        }

        /// <summary>Lets the devices on the test bus answer update mode and CRC checks as DESIGN.md describes.</summary>
        private void AttachFlashableDevices(uint crcError, params uint[] ids)
        {
            // Each simulated device keeps its own running CRC over the writes it accepts.
            var crcs = ids.ToDictionary(id => id, id => new Crc32());
            bus.Device = (canId, data) =>
            {
                // A device handles a frame when bytes 0–3 name its id or 0, the broadcast target.
                foreach (var id in ids.Where(id => BitConverter.ToUInt32(data, 0) is uint target && (target == 0 || target == id)))
                {
                    var crc = crcs[id];
                    // An erase frame resets the CRC to the UInt32 in bytes 4–7. Each write adds
                    // byte 7, byte 6, then bytes 4–5 low first, between two inversions.
                    if (canId == 0x706)
                        crc.Value = BitConverter.ToUInt32(data, 4);
                    else if (canId == 0x707)
                    {
                        crc.Invert();
                        crc.Update(data[7]);
                        crc.Update(data[6]);
                        crc.Update(BitConverter.ToUInt16(data, 4));
                        crc.Invert();
                    }
                    else if (canId == 0x700 && data[4] == (byte)Command.cmdFirmwareUpdateEnter)
                        bus.Receive(id, 0x01, 0x00, 1, 0, 1, 0, 0, 0);
                    else if (canId == 0x700 && data[4] == (byte)Command.cmdVerifyCrc)
                        bus.Receive(id, new byte[] { 0x01, 0x01, data[6], data[7] }.Concat(BitConverter.GetBytes(crc.Value ^ crcError)).ToArray());
                }
            };
            // An initial status from each id makes the service know the devices before flashing
            // starts.
            foreach (var id in ids)
                bus.Receive(id, 0x01, 0x00, 0, 0, 0, 0);
        }

        /// <summary>
        /// The data lands at 0x08010000 (16 bytes) and at 0x080110F0 (4 bytes), giving two
        /// 4096-byte pages.
        /// </summary>
        private static readonly H86Data Firmware = H86Data.FromText(":020000040801F1\n:10000000000102030405060708090A0B0C0D0E0F78\n:0410F000AABBCCDDEE\n:00000001FF");

        [Fact]
        public async Task FlashAsyncFlashesAllDevicesAndLeavesUpdateMode()
        {
            using (var service = new RfidService(bus))
            {
                AttachFlashableDevices(0, 0x123, 0x80000005);
                var output = new List<string>();

                await service.FlashAsync(service.Devices.Values, Firmware, (text, color) => output.Add(text));

                AssertLast(0x700u, 0, 0, 0, 0, (int)Command.cmdUpdateLeave);
                // Each write frame carries two bytes, so one 4096-byte page takes 2048 broadcast
                // writes, and the two pages take 4096.
                Assert.Equal(2 * 2048, bus.Sent.Count(f => f.Id == 0x707 && BitConverter.ToUInt32(f.Data, 0) == 0));
                Assert.Contains("\nflashing page address: 0x08011000 with 4096bytes", output);
                Assert.Equal("\nfinished", output.Last());
            }
        }

        [Fact]
        public async Task FlashAsyncStopsOnAWrongCrcAndRefusesASecondFlash()
        {
            using (var service = new RfidService(bus))
            {
                AttachFlashableDevices(1, 0x123);
                // The first flash is not awaited, so the second starts while the first is still
                // running and is refused at once.
                var first = service.FlashAsync(service.Devices.Values, Firmware, (text, color) => { });
                var second = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FlashAsync(service.Devices.Values, Firmware, (text, color) => { }));
                Assert.Equal("Another flash process is already running!", second.Message);

                var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => first);
                Assert.Equal("Crc mismatch!", mismatch.Message);
                // After the CRC mismatch, cmdUpdateLeave is never sent.
                Assert.DoesNotContain(bus.Sent, f => f.Id == 0x700 && f.Data[4] == (byte)Command.cmdUpdateLeave);
            }
        }
    }
}
