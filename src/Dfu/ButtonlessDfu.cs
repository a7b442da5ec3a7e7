/*
 * Updates a Bluetooth LE device's firmware from a zip package. DfuUpdate reads the package's
 * manifest.json and returns the bytes of the init file and the firmware binary it names.
 * DoFirmwareUpdate takes those bytes and tries the update at the address one above the given id;
 * if that fails, it scans for an advertisement named "DFU_Tact" and tries again there. DoUpdate
 * makes one attempt: it finds the control and packet characteristics and turns on notifications,
 * then sends the init bytes, then sends the firmware in 4096-byte pages of 20-byte writes, each
 * page followed by checksum and execute commands and a wait for a notification. Progress and the
 * final result reach the caller only through the progress and complete callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using TorviLor.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TorviLor.Dfu
{
    /// <summary>
    /// All members are static and the only static field is the logger, so calls share no state;
    /// each update attempt keeps its device, characteristics and notification buffer as locals.
    /// </summary>
    internal class ButtonlessDfu
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        // Milliseconds the scan waits for the bootloader's advertisement, and a reply from the
        // device is waited for, before the update fails.
        private const int ScanTimeout = 30000;
        private const int ReplyTimeout = 5000;

        /// <summary>
        /// Looks up the client characteristic configuration descriptor of bChar, logs its current
        /// value and writes DfuConstants.IndicationValue to it. It then waits one second and writes
        /// the enter-bootloader opcode to bChar itself. If the lookup fails or finds no descriptor,
        /// it returns without writing anything and without telling the caller, and a failed final
        /// write is only logged, so the returned task completes the same way in every case.
        /// </summary>
        public static async Task EnterBootloaderMode(GattCharacteristic bChar)
        {
            var descriptors = await bChar.GetDescriptorsForUuidAsync(DfuUuids.ClientCharConfig);
            if (descriptors.Status == GattCommunicationStatus.Success && descriptors.Descriptors.Count > 0)
            {
                var descriptor = descriptors.Descriptors[0];
                var readResult = await descriptor.ReadValueAsync(BluetoothCacheMode.Uncached);
                Logger.Warn("Read " + Utilities.ConvertByteArrayToString(readResult.Value.ToArray()));
                var result = await descriptor.WriteValueAsync(DfuConstants.IndicationValue.AsBuffer());
                Logger.Warn($"Write {result}");
                Thread.Sleep(1000);
                var writeResult = await bChar.WriteValueWithResultAsync(DfuConstants.OpCodeEnterBootLoader.AsBuffer());
                if (writeResult.Status != GattCommunicationStatus.Success)
                {
                    Logger.Error($"Error {writeResult.Status}");
                }
                else
                {
                    Logger.Warn("Now Entered Bootloader Mode.");
                }
            }
        }

        /// <summary>
        /// Opens the zip at path and acts only on an entry named manifest.json, reading the JSON
        /// object under manifest.application, whose bin_file and dat_file values name two more
        /// entries of the same archive. Returns the dat_file bytes first and the bin_file bytes
        /// second; if no manifest.json is present, both items are null. The named entries must
        /// exist, and each length must fit in an int because of the cast used when reading.
        /// </summary>
        public static Tuple<byte[], byte[]> DfuUpdate(string path)
        {
            byte[] initByte = null;
            byte[] fwBinaryBytes = null;

            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            {
                using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zipArchive.Entries)
                    {
                        Logger.Warn("Zip " + entry.Name);
                        if (entry.Name != "manifest.json")
                        {
                            continue;
                        }
                        using (var stream = entry.Open())
                        {
                            using (var sw = new StreamReader(stream))
                            {
                                // The outer dictionary is deserialized with object values, so
                                // Json.NET leaves the nested object as a JObject, which the as
                                // cast relies on; a missing manifest key throws
                                // KeyNotFoundException.
                                var manifest = JsonConvert.DeserializeObject<Dictionary<string, object>>(sw.ReadToEnd())["manifest"] as JObject;
                                var app = manifest["application"] as JObject;
                                var bin = app["bin_file"];
                                var dat = app["dat_file"];
                                
                                Logger.Warn($"{manifest.GetType()}");
                                Logger.Info($"{bin} {dat}");
                                // GetEntry matches an entry's full path inside the archive, so the
                                // names in the manifest must match the entries' paths, not just
                                // their file names.
                                var datEntry = zipArchive.GetEntry(dat.ToString());
                                using (var datStream = datEntry.Open())
                                {
                                    // A deflated entry's stream has no Length, so the entry's
                                    // size is used, and reading goes on until the buffer is full.
                                    initByte = new byte[datEntry.Length];
                                    datStream.ReadExactly(initByte, 0, (int)datEntry.Length);
                                    Logger.Warn($"{Utilities.ConvertByteArrayToString(initByte)}");
                                }
                                var binEntry = zipArchive.GetEntry(bin.ToString());
                                using (var binStream = binEntry.Open())
                                {
                                    fwBinaryBytes = new byte[binEntry.Length];
                                    binStream.ReadExactly(fwBinaryBytes, 0, (int)binEntry.Length);
                                }
                                Logger.Info($"{binEntry}");
                            }
                        }
                    }
                }
            }
            return new Tuple<byte[], byte[]>(initByte, fwBinaryBytes);
        }

        /// <summary>
        /// Runs one or two attempts of DoUpdate and calls complete once. The first attempt calls it
        /// only if it succeeds; otherwise the scan timeout or the second attempt calls it. progress
        /// may be called by both attempts, so a caller can see it restart from the connecting
        /// stage.
        /// </summary>
        public static async Task DoFirmwareUpdate(ulong id, byte[] initPackates, byte[] firmwareBytes, Action<long, long, string> progress, Action<bool, string> complete)
        {
            // The first attempt targets the address one above id. If it fails, its failure is not
            // reported: the advertisement scan below waits for a device named "DFU_Tact" and
            // retries at its own address, and that attempt, or a scan that finds none, reports.
            var result = await DoUpdate(id + 1, initPackates, firmwareBytes, progress, (ok, message) => { if (ok) complete(ok, message); });
            if (result)
            {
                Logger.Warn($"Firmare Update with device id : {id}");
            }
            else
            {
                // RunContinuationsAsynchronously keeps the rest of this method from running inside
                // the watcher's Received callback when TrySetResult is called there.
                var found = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);
                var watcher = new BluetoothLEAdvertisementWatcher
                {
                    ScanningMode = BluetoothLEScanningMode.Active
                };
                watcher.Received += (w, btAdv) =>
                {
                    if (btAdv.Advertisement.LocalName != "DFU_Tact")
                    {
                        return;
                    }

                    // Stopped, and only the first address taken, so that later advertisements do
                    // not start a second concurrent update.
                    watcher.Stop();
                    Logger.Warn(btAdv.Advertisement.LocalName);
                    found.TrySetResult(btAdv.BluetoothAddress);
                };
                watcher.Start();
                // The delay task is not cancelled when a device is found; it matters only if it
                // finishes first, in which case the scan is stopped and the failure is reported.
                if (await Task.WhenAny(found.Task, Task.Delay(ScanTimeout)) != found.Task)
                {
                    watcher.Stop();
                    complete(false, "Failed to find the device to update");
                    return;
                }
                // found.Task has already completed here, so reading Result does not block.
                await DoUpdate(found.Task.Result, initPackates, firmwareBytes, progress, complete);
            }
        }

        /// <summary>
        /// Makes one update attempt at address. Returns true only after every page has been sent
        /// and answered. Every return path also calls complete once: with false and a message on
        /// failure, or with true and an empty string on success. While connecting, progress is
        /// called with a total of 100 and nothing done, because the sizes are not yet reported.
        /// </summary>
        private static async Task<bool> DoUpdate(ulong address, byte[] initPackates, byte[] firmwareBytes, Action<long, long, string> progress, Action<bool, string> complete)
        {
            // A null device ends the attempt here, before any progress is reported.
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device == null)
            {
                Logger.Warn($"Failed to find the device to update {address}");
                complete(false, "Failed to find the device to update");
                return false;
            }
            progress(100, 0, "Connecting to the device");
            var service = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            GattCharacteristic dfuPacketChar = null;
            GattCharacteristic dfuControlChar = null;
            GattDeviceService dfuService = null;

            // Services other than SecureDfu are disposed as they are seen; the matching one is
            // kept in dfuService and disposed together with the device on each exit below.
            foreach (var s in service.Services)
            {
                Logger.Warn($"{s.Uuid}");
                if (s.Uuid == DfuUuids.SecureDfu)
                {
                    dfuService = s;
                    var characteristics = await s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    foreach (var c in characteristics.Characteristics)
                    {
                        if (c.Uuid == DfuUuids.DfuPacketChar)
                        {
                            dfuPacketChar = c;
                        }
                        else if (c.Uuid == DfuUuids.DfuControlPointChar)
                        {
                            dfuControlChar = c;
                        }
                    }
                }
                else
                {
                    s.Dispose();
                }
            }

            // Both characteristics must be found; if either is missing, whatever was opened is
            // disposed and the failure is reported.
            if (dfuPacketChar == null || dfuControlChar == null)
            {
                Logger.Error("Null!!");
                dfuService?.Dispose();
                device.Dispose();
                complete.Invoke(false, "Failed to connect to the device to update");
                return false;
            }

            var descriptors = await dfuControlChar.GetDescriptorsForUuidAsync(DfuUuids.ClientCharConfig);
            if (descriptors.Status != GattCommunicationStatus.Success || descriptors.Descriptors.Count == 0)
            {
                Logger.Error($"Descriptors {descriptors.Status}");
                dfuService.Dispose();
                device.Dispose();
                complete.Invoke(false, "Failed to connect to the device to update");
                return false;
            }
            var descriptor = descriptors.Descriptors[0];

            // Holds the latest notification from the control point; the handler replaces it and
            // the page loop clears it after each page.
            byte[] notiData = new byte[0];
            // Released on each notification, so that the page loop below can wait for one.
            var notified = new SemaphoreSlim(0);

            // Overwrites notiData rather than queuing, so only the most recent notification is
            // kept, while the semaphore counts every one received.
            dfuControlChar.ValueChanged += (sender, args) =>
            {
                var dataArr = args.CharacteristicValue.ToArray();
                Logger.Warn("Changed " + Utilities.ConvertByteArrayToString(dataArr));
                notiData = dataArr;
                notified.Release();
            };

            progress(100, 0, "Connected to the device");
            var readResult = await descriptor.ReadValueAsync(BluetoothCacheMode.Uncached);
            Logger.Warn("Read " + Utilities.ConvertByteArrayToString(readResult.Value.ToArray()));
            byte[] notifyValue = new byte[] { 0x01, 0x00 };
            var writeResult = await descriptor.WriteValueAsync(notifyValue.AsBuffer());

            Logger.Warn($"Write {writeResult}");
            // Polls the CCCD until it reads back exactly 01 00, so notifications are enabled
            // before any DFU command is written; the update fails if the device does not report
            // that value within ReplyTimeout.
            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            while (true)
            {
                readResult = await descriptor.ReadValueAsync(BluetoothCacheMode.Uncached);
                byte[] readData = readResult.Value.ToArray();
                if (readData.Length == 2 && readData[0] == notifyValue[0] && readData[1] == notifyValue[1])
                {
                    break;
                }
                if (DateTime.UtcNow > deadline)
                {
                    Logger.Error("Read " + Utilities.ConvertByteArrayToString(readData));
                    dfuService.Dispose();
                    device.Dispose();
                    complete.Invoke(false, "Failed to enable notifications on the device");
                    return false;
                }
                await Task.Delay(100);
            }

            // Blocks the thread for one second after notifications are confirmed and before the
            // first command.
            Thread.Sleep(1000);
            progress(100, 0, "Start to send firmware");
            // The create request carries the init bytes' length, and the bytes then follow on the
            // packet characteristic as 20-byte writes without response; for example, 141 bytes go
            // as 141/20+1 = 8 writes, seven of 20 bytes and a last one of 1.
            await WriteCreateInitRequest(dfuControlChar, initPackates);
            for (int i = 0; i < initPackates.Length / 20 + 1; i++)
            {
                int offset = 20 * i;
                int cutSize = Math.Min(initPackates.Length - offset, 20);
                byte[] dest = new byte[cutSize];
                System.Buffer.BlockCopy(initPackates, 20 * i, dest, 0, cutSize);
                await dfuPacketChar.WriteValueWithResultAsync(dest.AsBuffer(), GattWriteOption.WriteWithoutResponse);
            }

            // The checksum and execute commands are written here without waiting for their
            // replies; any notification they cause is logged by the handler.
            await ReadChecksum(dfuControlChar);
            await WriteExecute(dfuControlChar);
            // Progress counts the init bytes as already done; for example, 141 init bytes and
            // 10000 firmware bytes give a total of 10141 with 141 finished.
            long totalFinished = initPackates.Length;
            long totalSize = initPackates.Length + firmwareBytes.Length;
            progress(totalSize, totalFinished, "Sending Firmware");
            Thread.Sleep(1000);
            int pageSize = 4096;
            // Rounded up so that a partial last page gets its own iteration, and a length that is
            // an exact multiple of 4096 (e.g. 8192) no empty one.
            for (int i = 0; i < (firmwareBytes.Length + pageSize - 1) / pageSize; i++)
            {
                // For example, 10000 firmware bytes give pages at offsets 0, 4096 and 8192, with
                // sizes 4096, 4096 and 1808.
                int offset = pageSize * i;
                int cutSize = Math.Min(firmwareBytes.Length - offset, pageSize);
                byte[] dest = new byte[cutSize];
                // The create request uses only dest's length, so sending it before the copy fills
                // dest does not change what is sent.
                await WriteCreateRequest(dfuControlChar, dest);
                System.Buffer.BlockCopy(firmwareBytes, offset, dest, 0, cutSize);
                Logger.Warn($"page : {i}");
                // A 4096-byte page goes as 4096/20+1 = 205 writes, the last carrying 16 bytes; the
                // 1808-byte page goes as 91 writes, ending with 8 bytes.
                for (int j = 0; j < dest.Length / 20 + 1; j++)
                {
                    int opsetv = 20 * j;
                    int cutvsize = Math.Min(dest.Length - opsetv, 20);
                    byte[] destv = new byte[cutvsize];
                    System.Buffer.BlockCopy(dest, 20 * j, destv, 0, cutvsize);
                    var r = await dfuPacketChar.WriteValueWithResultAsync(destv.AsBuffer(), GattWriteOption.WriteWithoutResponse);
                    // A failed packet write is only logged; the remaining writes of the page still
                    // go out.
                    if (r.Status != GattCommunicationStatus.Success)
                    {
                        Logger.Warn($"WriteValueWithResultAsync() {r.Status}");
                    }
                }
                await ReadChecksum(dfuControlChar);
                await WriteExecute(dfuControlChar);
                // Waits until the ValueChanged handler stores a notification of at least two bytes,
                // then resets it below so the next page waits for its own reply. The update fails
                // if none comes within ReplyTimeout.
                while (notiData.Length < 2)
                {
                    if (!await notified.WaitAsync(ReplyTimeout))
                    {
                        Logger.Error("No reply to page " + i);
                        dfuService.Dispose();
                        device.Dispose();
                        complete.Invoke(false, "Failed to get a reply from the device");
                        return false;
                    }
                }
                // A third byte other than 1 is only logged; the page is still counted as sent and
                // the loop moves on.
                if (notiData[2] != 1)
                {
                    Logger.Warn("Failed");
                }
                notiData = new byte[0];
                // cutSize is this page's byte count, so after the last page totalFinished equals
                // totalSize.
                totalFinished += cutSize;
                progress(totalSize, totalFinished, "Sending Firmware");
            }
            Logger.Warn("Done.");
            dfuService.Dispose();
            device.Dispose();
            complete.Invoke(true, "");
            return true;
        }

        /// <summary>
        /// Writes DfuConstants.OpCodeCalulateChecksum to the control point and only logs a failed
        /// write; any reply arrives as a notification to the handler set up in DoUpdate, not
        /// through this method.
        /// </summary>
        private static async Task ReadChecksum(GattCharacteristic controlChar)
        {
            var r = await controlChar.WriteValueWithResultAsync(DfuConstants.OpCodeCalulateChecksum.AsBuffer());
            if (r.Status != GattCommunicationStatus.Success)
            {
                Logger.Warn($"WriteExecute() {r.Status}");
            }
        }

        /// <summary>
        /// Writes DfuConstants.OpCodeExecute to the control point; a failed write is only logged,
        /// and the caller carries on.
        /// </summary>
        private static async Task WriteExecute(GattCharacteristic controlChar)
        {
            var r = await controlChar.WriteValueWithResultAsync(DfuConstants.OpCodeExecute.AsBuffer());
            if (r.Status != GattCommunicationStatus.Success)
            {
                Logger.Warn($"WriteExecute() {r.Status}");
            }
        }

        /// <summary>
        /// Builds a six-byte create request with 0x01 as its second byte and the length of
        /// writeBytes in bytes 2 to 5, then writes it to the control point. It blocks the thread
        /// for 100 ms before returning; DoUpdate uses it once, for the init bytes.
        /// </summary>
        private static async Task WriteCreateInitRequest(GattCharacteristic controlChar, byte[] writeBytes)
        {
            byte[] result = new byte[6] { 0x01, 0x01, 0x00, 0x00, 0x00, 0x00 };
            SetObjectSize(result, writeBytes.Length);
            Logger.Warn($"WriteCreateRequest() : {Utilities.ConvertByteArrayToString(result)}");
            var r = await controlChar.WriteValueWithResultAsync(result.AsBuffer());
            if (r.Status != GattCommunicationStatus.Success)
            {
                Logger.Warn($"WriteCreateRequest() {r.Status}");
            }
            Thread.Sleep(100);
        }

        /// <summary>
        /// Same as WriteCreateInitRequest but with 0x02 as the second byte; DoUpdate calls it once
        /// per firmware page, with a buffer of that page's size.
        /// </summary>
        private static async Task WriteCreateRequest(GattCharacteristic controlChar, byte[] writeBytes)
        {
            byte[] result = new byte[6] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x00 };
            SetObjectSize(result, writeBytes.Length);
            Logger.Warn($"WriteCreateRequest() : {Utilities.ConvertByteArrayToString(result)}");
            var r = await controlChar.WriteValueWithResultAsync(result.AsBuffer());
            if (r.Status != GattCommunicationStatus.Success)
            {
                Logger.Warn($"WriteCreateRequest() {r.Status}");
            }
            Thread.Sleep(100);
        }

        /// <summary>
        /// Writes value into bytes 2 to 5, least significant byte first; for example, 4096 (0x1000)
        /// gives 00 10 00 00 and 141 gives 8D 00 00 00.
        /// </summary>
        private static void SetObjectSize(byte[] data, int value)
        {
            data[2] = (byte)(value & 0xff);
            data[3] = (byte)((value >> 8) & 0xff);
            data[4] = (byte)((value >> 16) & 0xff);
            data[5] = (byte)((value >> 24) & 0xff);
        }
    }
}
