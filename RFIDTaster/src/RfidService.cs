/*
 * Tracks RFID button devices on a CAN bus and flashes new firmware onto them. Each incoming
 * message is routed by CAN id to an RfidTaster, and a new one is created and announced the first
 * time an id appears. The service forwards each device's RFID and touch events, and a one-second
 * timer drops devices that have been silent for more than five seconds. Flashing puts the devices
 * into update mode and writes each used sector word by word. It checks each device's CRC against a
 * CRC computed locally as it goes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using de.fenletec.canlibcore;
using de.fenletec.fwtools;

namespace de.fenletec.RFIDTaster
{
    public class RfidService : IDisposable
    {
        public event Action<RfidTaster> NewDevice;
        public event Action<RfidTaster> LostDevice;
        public event Action<RfidTaster, TouchType> DeviceTouch;
        public event Action<RfidEventArgs> RfidReceived;

        /// <summary>
        /// Keyed by CAN id and concurrent, because the message handler and the timer callback can
        /// touch it from different threads.
        /// </summary>
        private readonly ConcurrentDictionary<uint, RfidTaster> _devices = new ConcurrentDictionary<uint, RfidTaster>();
        public IReadOnlyDictionary<uint, RfidTaster> Devices { get { return _devices; } }


        private readonly ICanDevice _bus;
        private readonly SynchronizationContext _synchronizationContext;
        public RfidService(ICanDevice canDevice)
        {
            _bus = canDevice;
            // If the bus supplies a SynchronizationContext, the timer posts each check onto it
            // instead of running it on a thread-pool thread.
            _synchronizationContext = _bus.GetOption(CanDeviceOption.SynchronizationContext) as SynchronizationContext;
            _bus.MessageReceived += _bus_MessageReceived;
            // The first check runs after 1000 ms, and then one runs every 1000 ms.
            _timer = new Timer(_synchronizationContext != null ? new TimerCallback(SyncTimerCheck) : new TimerCallback(TimerCheck), this, 1000, 1000);
        }


        /// <summary>
        /// Fallback output for flashing: it writes the text in the given color and then restores
        /// the previous console color.
        /// </summary>
        static void DefaultWriteOutput(string text, ConsoleColor color)
        {
            var fg = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = fg;
        }
        #region flash firmware
        const uint FlashSectorSize = 4096;
        const uint FlashBase = 0x08000000;
        const uint FlashSize = 0x180000;
        /// <summary>
        /// This is 16 sectors above the flash base: 0x08000000 + 16 * 4096 = 0x08010000. Image data
        /// below this address means the bootloader is being flashed.
        /// </summary>
        const uint ApplicationAddress = FlashBase + 16 * FlashSectorSize;
        /// <summary>
        /// 384 sectors of 4096 bytes cover 0x180000 bytes, which equals FlashSize.
        /// </summary>
        const int FlashSectorCount = 384;
        int _flashingActive = 0;
        public Task FlashAsync(IEnumerable<RfidTaster> devicesEnum, string filename, WriteOutputDelegate writeOutputDelegate = null, CancellationToken cancellationToken = default(CancellationToken))
        {

            return FlashAsync(devicesEnum, H86Data.FromFile(filename), writeOutputDelegate, cancellationToken);
        }

        public async Task FlashAsync(IEnumerable<RfidTaster> devicesEnum, H86Data hexFile, WriteOutputDelegate writeOutputDelegate = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            writeOutputDelegate = writeOutputDelegate ?? DefaultWriteOutput;
            try
            {
                // Only the caller that raises the counter from 0 to 1 proceeds. Every caller,
                // including rejected ones, decrements it in finally, so the count stays balanced.
                if (Interlocked.Increment(ref _flashingActive) != 1)
                {
                    throw new InvalidOperationException("Another flash process is already running!");
                }
                // Builds the 384 sector slots covering the flash. Only the slots that report Used
                // after the hex data is applied get flashed.
                var fSects = Enumerable.Range(0, FlashSectorCount).Select(x => new Sector((uint)(FlashBase + x * FlashSectorSize), FlashSectorSize)).ToArray();
                var sectors = hexFile.Apply(fSects).Where(s => s.Used).ToArray();
                var devices = devicesEnum.ToList();
                // All commands go out through the first device. With more than one device they are
                // broadcast, and every device is then polled for its CRC.
                var broadcast = devices.Count > 1;
                var d = devices.First();
                // An empty device list makes First throw, and an image with no used sector makes
                // sectors[0] throw, before anything is sent.
                var flashBl = sectors[0].MinAddr < ApplicationAddress;

                writeOutputDelegate($"Flashing {devices.Count} with broadcast={broadcast}", ConsoleColor.White);
                // enter bootloader
                var enterCmd = flashBl ? Command.cmdBootloaderUpdateEnter : Command.cmdFirmwareUpdateEnter;
                var desiredMode = flashBl ? OperatingMode.Bootloader : OperatingMode.Application;
                d.SendCommand(enterCmd, null, broadcast);
                // Polls every 200 ms until every device reports the target mode. After i exceeds
                // 50, which is 52 polls or about 10.4 s, it gives up.
                for (var i = 0; ; i++)
                {
                    await Task.Delay(200);
                    if (devices.All(dev => dev.Mode == desiredMode))
                        break;
                    if (i > 50)
                        throw new InvalidOperationException("Not all desvices answered!");
                }

                await Task.Delay(500);
                // enter bootloader already in bootloader!!!
                d.SendCommand(enterCmd, null, broadcast);
                await Task.Delay(500);

                if (flashBl)
                    writeOutputDelegate("\nFlashing Bootloader...\n", ConsoleColor.Yellow);
                else
                    writeOutputDelegate("\nFlashing Firmware...\n", ConsoleColor.Yellow);

                // A running request number shared across all sectors; it is incremented after each
                // CRC check.
                ushort requestNumber = 0;

                foreach (var sector in sectors)
                {
                    // check cancellation
                    cancellationToken.ThrowIfCancellationRequested();

                    writeOutputDelegate(string.Format("\nflashing page address: 0x{0:X8} with {1}bytes", sector.StartAddr, sector.Size), ConsoleColor.Green);
                    // erase page
                    d.SendEraseSector(sector.MinAddr, broadcast);
                    // The CRC is seeded with the sector's start address. Right after the erase,
                    // each device must report exactly this seed.
                    var crc = new Crc32 { Value = sector.MinAddr };
                    // check CRC
                    if ((await Task.WhenAll(devices.Select(dev => dev.CheckCrcAsync(requestNumber, cancellationToken)).ToArray())).Any(dcrc => dcrc != crc.Value))
                        throw new InvalidOperationException("Crc mismatch!");

                    requestNumber++;

                    // Writes Size / 2 sixteen-bit words. For each word the local CRC takes the
                    // high byte, the low byte and then the word index, between two inversions, and
                    // must match what the devices compute.
                    for (int i = 0; i < sector.Size / 2; i++)
                    {
                        // write flash command
                        d.SendWriteFlash((ushort)i, sector.Data[i * 2], sector.Data[i * 2 + 1], broadcast);
                        crc.Invert();
                        crc.Update(sector.Data[i * 2 + 1]);
                        crc.Update(sector.Data[i * 2]);
                        crc.Update((ushort)i);
                        crc.Invert();
                        // check every 128 words
                        if (i % 128 == 127)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if ((await Task.WhenAll(devices.Select(dev => dev.CheckCrcAsync(requestNumber, cancellationToken)).ToArray())).Any(dcrc => dcrc != crc.Value))
                                throw new InvalidOperationException("Crc128 mismatch!");

                            requestNumber++;
                        }
                    }
                }

                // Leaves update mode once every sector has been written and checked.
                d.SendCommand(Command.cmdUpdateLeave, null, broadcast);
                writeOutputDelegate("\nfinished", ConsoleColor.White);
            }
            finally
            {
                Interlocked.Decrement(ref _flashingActive);
            }
        }
        #endregion

        public void Start()
        {
            _bus.Start();
        }

        readonly Timer _timer;
        void TimerCheck(object a)
        {
            var now = DateTime.UtcNow;
            var toRemove = new List<RfidTaster>();
            foreach (var dev in _devices.Values)
            {
                // A device is stale when its LastMessage, converted to UTC, is more than 5 s old.
                if (now.Subtract(dev.LastMessage.ToUniversalTime()).TotalSeconds > 5)
                    toRemove.Add(dev);
            }
            foreach (var dev in toRemove)
            {
                RfidTaster cdev;
                // LostDevice is raised only if the entry removed is the same instance found stale,
                // so a replacement under the same id is not reported.
                if (_devices.TryRemove(dev.Id, out cdev))
                {
                    if (cdev == dev)
                        OnRemoveDevice(dev);
                }
            }
        }
        void SyncTimerCheck(object a)
        {
            _synchronizationContext.Post(TimerCheck, null);
        }




        /// <summary>
        /// Detaches the forwarding handlers before LostDevice is raised; OnAddDevice attaches the
        /// same pair.
        /// </summary>
        void OnRemoveDevice(RfidTaster device)
        {
            device.RfidReceived -= Device_RfidReceived;
            device.Touch -= Device_Touch;
            LostDevice?.Invoke(device);
        }

        void OnAddDevice(RfidTaster device)
        {
            device.RfidReceived += Device_RfidReceived;
            device.Touch += Device_Touch;
            NewDevice?.Invoke(device);
        }

        private void Device_Touch(object sender, TouchType e)
        {
            // The sender becomes null here if it is not an RfidTaster.
            DeviceTouch?.Invoke(sender as RfidTaster, e);
        }

        private void _bus_MessageReceived(object sender, CanMessageEventArgs e)
        {
            // Standard-frame ids from Command through FwuWriteFlash are dropped, so they never
            // create a device.
            if (!e.Extended && (e.Id >= (uint)CanId.Command && e.Id <= (uint)CanId.FwuWriteFlash))
                return;
            RfidTaster device = null;
            // If another thread adds the same id between TryGetValue and TryAdd, the next pass
            // finds that entry and hands it the message. The device created here is reused across
            // retries.
            do
            {
                RfidTaster cdevice;
                if (_devices.TryGetValue(e.Id, out cdevice))
                {
                    cdevice.HandleCanMessage(e);
                    return;
                }
                device = device ?? new RfidTaster(_bus, e.Id);
            } while (!_devices.TryAdd(device.Id, device));

            // This first message is processed before OnAddDevice attaches the forwarding handlers
            // and raises NewDevice.
            device.HandleCanMessage(e);
            OnAddDevice(device);
        }

        private void Device_RfidReceived(object sender, RfidEventArgs e)
        {
            RfidReceived?.Invoke(e);
        }

        /// <summary>
        /// Detaches from the bus and the devices without raising LostDevice. The devices stay in
        /// Devices.
        /// </summary>
        public void Dispose()
        {
            _bus.MessageReceived -= _bus_MessageReceived;
            _timer?.Dispose();
            foreach (var device in _devices.Values)
            {
                device.RfidReceived -= Device_RfidReceived;
                device.Touch -= Device_Touch;
            }
            _bus?.Stop();

            GC.SuppressFinalize(this);
        }
    }
}
