/*
 * Drives the program's Bluetooth layer end to end against simulated peripherals. SimulatedDevices
 * builds a peripheral with the motor service and its characteristics, registers it with the
 * simulated radio so that the running watcher lists it, and pairs it through the device's
 * PairCommand. The tests then check side assignment, frame writes to the normal or stable motor
 * characteristic, battery and monitoring notifications, the reloading of a paired device by a
 * second watcher, and the HTTP routes. All tests share the App collection fixture, so the server
 * on 15881 and the container are already running, and each test registers fresh peripherals.
 */
namespace TorviLor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    using Bhaptics.Tact;

    using TorviLor.Bluetooth;
    using TorviLor.Internal;
    using TorviLor.Properties;
    using TorviLor.Utils;

    using global::Windows.Devices.Bluetooth.Advertisement;

    using WindowsBluetooth;

    using Xunit;

    using Constants = TorviLor.Bluetooth.Constants;

    /// <summary>
    /// Simulated peripherals of the program's products, registered with the Bluetooth stand-in
    /// while the program's watcher runs.
    /// </summary>
    internal static class SimulatedDevices
    {
        /// <summary>
        /// Each Register adds 2 before use, so the first peripheral is 0xA0B0C0000002. Every
        /// address in the run is new and even, so an odd address, such as a DFU target one above,
        /// never matches a registered peripheral.
        /// </summary>
        private static ulong _address = 0xA0B0C0000000;

        public static SimulatedPeripheral Register(string productName, Action<SimulatedPeripheral> setup = null)
        {
            // Single throws unless exactly one product has this name, so a misspelled name fails
            // the test here.
            var product = Product.Products.Single(p => p.Name == productName);
            // The first test reads the -70 back as the device's Rssi.
            var peripheral = new SimulatedPeripheral(_address += 2, productName) { SignalStrength = -70 };
            // The Appearance entry holds the product's RawValue in BitConverter's byte order.
            peripheral.AdvertisementData[BluetoothLEAdvertisementDataTypes.Appearance] = BitConverter.GetBytes(product.RawValue);
            var service = peripheral.AddService(Constants.MotorService);
            // All six characteristics sit on the one motor service, and each stays without a value
            // until setup gives it one.
            foreach (var uuid in new[] { Constants.MotorChar, Constants.MotorCharStable, Constants.MotorConfChar, Constants.BatteryChar, Constants.SerialKeyConfChar, Constants.MonitoringChar })
            {
                service.AddCharacteristic(uuid);
            }

            // Setup runs before Register so that its values and handlers are in place when the
            // watcher first sees the peripheral.
            setup?.Invoke(peripheral);
            SimulatedRadio.Register(peripheral);
            return peripheral;
        }

        /// <summary>
        /// This searches every service, so it also finds characteristics that setup adds on extra
        /// services. First throws when no characteristic has the uuid.
        /// </summary>
        public static SimulatedCharacteristic Char(this SimulatedPeripheral peripheral, Guid uuid)
        {
            return peripheral.Services.SelectMany(s => s.Characteristics).First(c => c.Uuid == uuid);
        }

        public static TactosyDevice Find(SimulatedPeripheral peripheral)
        {
            // Returns null when the watcher hasn't listed the address yet; callers use the result
            // directly.
            return AppCtx.Get<DeviceWatcherService>().GetDevices().FirstOrDefault(d => d.Id == peripheral.Address);
        }

        /// <summary>Connected and set up: the LED colour is the last thing Connect writes.</summary>
        public static bool IsSetUp(TactosyDevice device, SimulatedPeripheral peripheral)
        {
            // Both conditions are needed because Connected can be reported before Connect has
            // written the LED colour. The wait gives up after 5 s and returns false.
            return SpinWait.SpinUntil(() => device.Connected == ConnectStatus.Connected
                                             && peripheral.Char(Constants.MotorConfChar).Writes.Length > 0, 5000);
        }

        public static TactosyDevice PairAndConnect(SimulatedPeripheral peripheral)
        {
            var device = Find(peripheral);
            // Pairing starts the connect, and the assertion below waits for the setup to finish.
            device.PairCommand.Execute(null);
            Assert.True(IsSetUp(device, peripheral));
            return device;
        }
    }

    [Collection("App")]
    public class BluetoothTests
    {
        [Fact]
        public void ScannedDevicesPairOnFreeSidesAndConnect()
        {
            // Only the first device gets a serial key and the monitoring value { 1, 1 }, which the
            // final assertions read back as SerialKey, IsCharging and IsAudioJackPluggedIn.
            var first = SimulatedDevices.Register("TactosyF", p =>
            {
                p.Char(Constants.SerialKeyConfChar).Value = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
                p.Char(Constants.MonitoringChar).Value = new byte[] { 1, 1 };
            });
            var second = SimulatedDevices.Register("TactosyF");
            var left = SimulatedDevices.Find(first);
            var right = SimulatedDevices.Find(second);
            // Before pairing, the listed device shows the advertised name, the product type and
            // the signal strength, and it is not paired.
            Assert.Equal(("TactosyF", "TactosyF", -70, false), (left.Name, left.DeviceType.Name, left.Rssi, left.Paired));

            // Pairing order decides the sides: the first device gets FootL and the second FootR.
            // Each then ends setup with a different motor configuration write, { 2 } and { 1 }.
            SimulatedDevices.PairAndConnect(first);
            SimulatedDevices.PairAndConnect(second);

            Assert.Equal((PositionType.FootL, PositionType.FootR), (left.PositionType, right.PositionType));
            Assert.Equal(new byte[] { 2 }, first.Char(Constants.MotorConfChar).Writes.Last());
            Assert.Equal(new byte[] { 1 }, second.Char(Constants.MotorConfChar).Writes.Last());
            Assert.Equal(first.Char(Constants.SerialKeyConfChar).Value, left.SerialKey);
            Assert.True(left.IsCharging && left.IsAudioJackPluggedIn);
            // The second device's pairing is stored by address in SettingsStore.
            Assert.True(AppCtx.Get<SettingsStore>().IsPaired(second.Address));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PlayerFrameIsWrittenToTheMotorCharacteristic(bool stable)
        {
            // Set before the device connects: the player may write to it (the end of an earlier
            // test's frame) as soon as it is connected.
            Settings.Default.UseStableConnection = stable;
            // The player is shared with other tests, so the finally block turns off only this
            // test's key.
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            try
            {
                var peripheral = SimulatedDevices.Register("Tactal");
                SimulatedDevices.PairAndConnect(peripheral);
                player.Submit("bluetooth-test", PositionType.Head,
                    new List<DotPoint> { new DotPoint(0, 40), new DotPoint(2, 80) }, 1000);

                // A Tactal frame is 20 bytes with one byte per motor: DotPoint(0, 40) sets byte 0
                // and DotPoint(2, 80) sets byte 2.
                var expected = new byte[20];
                expected[0] = 40;
                expected[2] = 80;
                var used = peripheral.Char(stable ? Constants.MotorCharStable : Constants.MotorChar);
                var unused = peripheral.Char(stable ? Constants.MotorChar : Constants.MotorCharStable);
                // Any write is checked, not only the last, because the player keeps writing frames
                // while the key plays.
                Assert.True(SpinWait.SpinUntil(() => used.Writes.Any(w => w.SequenceEqual(expected)), 3000));
                // The peripheral is new, so any write on the other characteristic would come from
                // this test.
                Assert.Empty(unused.Writes);
            }
            finally
            {
                player.TurnOff("bluetooth-test");
                // The stable setting is global, so it goes back to false for later tests.
                Settings.Default.UseStableConnection = false;
            }
        }

        [Fact]
        public async Task NotificationsSetBatteryAndStateAndLowBatteryHoldsFrames()
        {
            // The battery characteristic starts at 90, which Connect reads into Battery.
            var peripheral = SimulatedDevices.Register("Tactot", p => p.Char(Constants.BatteryChar).Value = new byte[] { 90 });
            var device = SimulatedDevices.PairAndConnect(peripheral);
            Assert.Equal((90, false), (device.Battery, device.IsCharging));

            // A notification of 5 sets the battery, and the monitoring bytes { 1, 0 } give
            // charging without the audio jack, unlike the { 1, 1 } of the first test.
            peripheral.Char(Constants.BatteryChar).Notify(new byte[] { 5 });
            peripheral.Char(Constants.MonitoringChar).Notify(new byte[] { 1, 0 });

            Assert.Equal((5, true, true, false), (device.Battery, device.IsDisableByBatteryLevel, device.IsCharging, device.IsAudioJackPluggedIn));
            var motor = peripheral.Char(Constants.MotorChar);
            var frame = new byte[20];
            frame[3] = 50;
            // While the device is disabled by its battery level, a frame written with false does
            // not reach the motor characteristic, but the same frame written with true does.
            await device.WriteDot(frame, false);
            Assert.DoesNotContain(motor.Writes, w => w.SequenceEqual(frame));
            await device.WriteDot(frame, true);
            Assert.Equal(frame, motor.Writes.Last());
        }

        [Fact]
        public void PairedDeviceIsListedAfterRestartAndConnectsWhenSeen()
        {
            var peripheral = SimulatedDevices.Register("TactosyH");
            var device = SimulatedDevices.PairAndConnect(peripheral);

            // A second watcher reads the stored pairings, so it lists the device before any
            // advertisement. Disposing it at the end of the block leaves the shared watcher.
            using (var restarted = new DeviceWatcherService())
            {
                var seeded = restarted.GetDevices().Single(d => d.Id == device.Id);
                // The advertisement lets the restarted watcher connect the device it seeded.
                peripheral.Advertise();

                Assert.True(seeded.Paired);
                Assert.Equal(device.PositionType, seeded.PositionType);
                Assert.True(SpinWait.SpinUntil(() => seeded.Connected == ConnectStatus.Connected, 5000));
            }
        }

        [Fact]
        public async Task HttpRoutesPairPingSwapAndUnpairForgettingTheDevice()
        {
            // Set again in case an earlier test turned the web UI off.
            Settings.Default.IsEnableWebUi = true;
            var peripheral = SimulatedDevices.Register("Tactosy");
            var device = SimulatedDevices.Find(peripheral);
            var motor = peripheral.Char(Constants.MotorChar);
            var conf = peripheral.Char(Constants.MotorConfChar);
            // A ping has ended when the count of ping writes reaches the expected number and the
            // last motor write is the turn-off bytes.
            Func<int, bool> pingEnded = count => SpinWait.SpinUntil(() =>
                motor.Writes.Count(w => w.SequenceEqual(Constants.PingBytes)) == count
                && motor.Writes.Last().SequenceEqual(Constants.TurnOffBytes), 5000);

            using (var http = new HttpClient())
            {
                Func<string, Task> get = async route => (await http.GetAsync(
                    $"http://127.0.0.1:15881/v1/api/{route}?id={peripheral.Address}")).EnsureSuccessStatusCode();

                await get("pair");
                Assert.True(SimulatedDevices.IsSetUp(device, peripheral));
                // The paired list is JSON, and the device appears in it with its numeric Id.
                Assert.Contains($"\"Id\":{device.Id},", await http.GetStringAsync("http://127.0.0.1:15881/v1/api/devices/paired"));

                await get("ping");
                Assert.True(pingEnded(1));

                // Single requires Tactosy to have exactly two candidate positions, so the other
                // one is what the position route swaps to.
                var other = device.DeviceType.CandidatePositions.Single(p => p != device.PositionType);
                // A swap also pings (the second ping below) and writes the configuration byte { 1
                // }. The new position is stored under the device's position key.
                await get("position");
                Assert.Equal(other, device.PositionType);
                Assert.True(pingEnded(2));
                Assert.Equal(new byte[] { 1 }, conf.Writes.Last());
                Assert.Equal(other, new ConfigHelper().GetPositionType(device.GetPositionKey(), PositionType.All));

                Thread.Sleep(50); // the ping clears its flag just after its last write
                await get("unpair");
            }

            // Unpairing disconnects the device, writes a zero frame and removes its stored
            // pairing, position and colour.
            Assert.Equal((false, ConnectStatus.Disconnected), (device.Paired, device.Connected));
            Assert.Equal(new byte[20], motor.Writes.Last());
            var config = new ConfigHelper();
            Assert.False(new SettingsStore().IsPaired(device.Id));
            Assert.Null(config.GetString(device.GetPositionKey()));
            Assert.Null(config.GetString(device.GetColorKey()));
        }
    }
}
