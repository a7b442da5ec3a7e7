/*
 * Runs the firmware check and update against a local HttpListener, which the constructor starts on
 * a free loopback port and sets as Settings.Default.FirmwareSite. Serve answers the tactosy update
 * JSON, which names version 1.3 and the zip URL, and Zip builds that zip from a manifest, a
 * 45-byte init packet and a 5000-byte image. Updatable gives a connected device a DFU service: a
 * write to it registers a "DFU_Tact" target, and the test wires that target's control and packet
 * characteristics. Results are read from GetFirmware's outcome callback and from the bytes written
 * to the packet characteristic.
 */
namespace TorviLor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    using TorviLor.Bluetooth;
    using TorviLor.Dfu;
    using TorviLor.Properties;
    using TorviLor.Utils;

    using WindowsBluetooth;

    using Xunit;

    using Constants = TorviLor.Bluetooth.Constants;

    /// <summary>
    /// Firmware check and update of a simulated device against update JSON and a firmware zip
    /// served from 127.0.0.1.
    /// </summary>
    [Collection("App")]
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Bytes are fixed and vary from one to the next, so a dropped, repeated or reordered chunk
        /// shows in the packet comparison.
        /// </summary>
        private static readonly byte[] InitPacket = Enumerable.Range(0, 45).Select(i => (byte)i).ToArray();
        private static readonly byte[] Image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 251)).ToArray();

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        /// <summary>
        /// Saved so that Dispose can put back the site that other tests expect.
        /// </summary>
        private readonly string _firmwareSite = Settings.Default.FirmwareSite;
        /// <summary>
        /// Collects the targets that Updatable registers, so that Dispose can replace them.
        /// </summary>
        private readonly List<SimulatedPeripheral> _targets = new List<SimulatedPeripheral>();

        public FirmwareTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener then takes the same
            // port after the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            // Serve runs on the thread pool until the listener is closed.
            Task.Run(Serve);
            // Serve answers only /updates/tactosy/latest, so the device must format {0} as tactosy
            // to get an update.
            Settings.Default.FirmwareSite = _prefix + "updates/{0}/latest";
        }

        public void Dispose()
        {
            Settings.Default.FirmwareSite = _firmwareSite;
            _listener.Close();
            // Each replacement keeps the target's address and has an empty name.
            foreach (var target in _targets)
            {
                // Out of the bootloader: a later test's scan finds only its own DFU target.
                SimulatedRadio.Register(new SimulatedPeripheral(target.Address, ""));
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends the loop.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var path = context.Request.Url.AbsolutePath;
                // Any other path gets 404 with an empty body.
                var body = path == "/updates/tactosy/latest"
                    ? Encoding.UTF8.GetBytes("{\"Version\":\"1.3\",\"DownloadUrl\":\"" + _prefix + "fw.zip\"}")
                    : path == "/fw.zip" ? Zip() : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.OutputStream.Write(body ?? new byte[0]);
                context.Response.Close();
            }
        }

        private static byte[] Zip()
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive completes it, so ToArray must come after the using block.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // The manifest names app.bin and app.dat, the two entries added next.
                foreach (var (name, bytes) in new[]
                         {
                             ("manifest.json", Encoding.UTF8.GetBytes("{\"manifest\":{\"application\":{\"bin_file\":\"app.bin\",\"dat_file\":\"app.dat\"}}}")),
                             ("app.dat", InitPacket),
                             ("app.bin", Image),
                         })
                {
                    using (var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
                    {
                        entry.Write(bytes);
                    }
                }
            }

            return stream.ToArray();
        }

        [Theory]
        [InlineData(2, true)]
        [InlineData(3, false)]
        public void ConnectComparesTheVersionWithTheLatest(byte minor, bool expected)
        {
            // The version characteristic is added only here, as { 1, minor }. Against the served
            // 1.3, minor 2 gives an update and minor 3 does not.
            var peripheral = SimulatedDevices.Register("Tactosy",
                p => p.Services[0].AddCharacteristic(Constants.VersionChar).Value = new byte[] { 1, minor });

            var device = SimulatedDevices.PairAndConnect(peripheral);

            Assert.Equal(expected, device.IsUpdateNeeded);
        }

        /// <summary>
        /// A connected device whose bootloader, once entered, comes up as DFU_Tact at the given
        /// distance above its address; setup gets the target's control and packet characteristics.
        /// </summary>
        private TactosyDevice Updatable(ulong distance, Action<SimulatedCharacteristic, SimulatedCharacteristic> setup)
        {
            // A write to the one characteristic of this service on the running device registers a
            // new DFU target, so each write adds a target.
            var dfu = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
            var peripheral = SimulatedDevices.Register("Tactosy", p =>
            {
                p.AddService(dfu).AddCharacteristic(new Guid("8EC90003-F315-4F60-9FB8-838830DAEA50")).Written += value =>
                {
                    // The target's address is the device's address plus distance, for example
                    // 0xA0B0C0000002 + 1 = 0xA0B0C0000003.
                    var target = new SimulatedPeripheral(p.Address + distance, "DFU_Tact");
                    var service = target.AddService(dfu);
                    setup(service.AddCharacteristic(new Guid("8EC90001-F315-4F60-9FB8-838830DAEA50")),
                        service.AddCharacteristic(new Guid("8EC90002-F315-4F60-9FB8-838830DAEA50")));
                    // Registered after setup, so the target already has its handlers when it is
                    // first seen.
                    _targets.Add(target);
                    SimulatedRadio.Register(target);
                };
            });
            return SimulatedDevices.PairAndConnect(peripheral);
        }

        private static void Reply(SimulatedCharacteristic control)
        {
            // Each write to control is answered at once with a notification that puts the
            // request's first byte between 0x60 and 0x01.
            control.Written += request => control.Notify(new byte[] { 0x60, request[0], 0x01 });
        }

        [Fact]
        public async Task GetFirmwareFlashesTheImageInOrder()
        {
            SimulatedCharacteristic control = null;
            SimulatedCharacteristic packet = null;
            // Entering the bootloader brings up the DFU target one address above.
            var device = Updatable(1, (c, p) =>
            {
                (control, packet) = (c, p);
                Reply(c);
            });
            Tuple<bool, string> outcome = null;

            await AppCtx.Get<FirmwareUpdateService>().GetFirmware(device, (total, done, message) => { },
                (ok, message) => outcome = Tuple.Create(ok, message));

            Assert.Equal(Tuple.Create(true, ""), outcome);
            // The control writes start with 1, 3, 4, three times over. The packet writes, joined
            // together, must be the init packet followed by the whole image.
            Assert.Equal(new[] { 1, 3, 4, 1, 3, 4, 1, 3, 4 }, control.Writes.Select(w => (int)w[0]));
            Assert.Equal(InitPacket.Concat(Image), packet.Writes.SelectMany(w => w));
        }

        [Theory]
        [InlineData(true, true, true, "")]
        [InlineData(true, false, false, "Failed to get a reply from the device")]
        [InlineData(false, true, false, "Failed to enable notifications on the device")]
        public async Task UpdateAtTheScannedBootloaderGivesOneOutcome(bool enables, bool replies, bool ok, string message)
        {
            SimulatedCharacteristic packet = null;
            // Not one above, so the first attempt finds no device and the scan finds the target.
            var device = Updatable(0x1001, (control, p) =>
            {
                packet = p;
                if (replies)
                {
                    Reply(control);
                }

                if (!enables)
                {
                    // Each descriptor write is overwritten with { 0, 0 }, so the write to enable
                    // notifications does not hold; this case expects the "Failed to enable
                    // notifications" outcome.
                    control.DescriptorWritten += (uuid, value) => control.Descriptors[uuid] = new byte[] { 0, 0 };
                }
            });
            var outcomes = new List<Tuple<bool, string>>();

            // Task.Run keeps a blocking part of GetFirmware from holding the test thread, so the
            // 30 s timeout below can still fire.
            var update = Task.Run(() => AppCtx.Get<FirmwareUpdateService>().GetFirmware(device, (total, done, text) => { },
                (success, text) => outcomes.Add(Tuple.Create(success, text))));

            Assert.Same(update, await Task.WhenAny(update, Task.Delay(30000)));
            // Exactly one outcome must be reported, whatever the failure.
            Assert.Equal(new[] { Tuple.Create(ok, message) }, outcomes);
            // Only a successful run delivers the complete init packet and image in order.
            Assert.Equal(ok, packet.Writes.SelectMany(w => w).SequenceEqual(InitPacket.Concat(Image)));
        }
    }
}
