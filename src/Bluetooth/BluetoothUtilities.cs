/*
 * Looks up one GATT characteristic of a Bluetooth LE service by UUID, turning every failure (a bad
 * status or an exception) into a null result that callers must check.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace TorviLor.Bluetooth
{
    public static class BluetoothUtilities
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BluetoothUtilities));

        /// <summary>
        /// The service's characteristic with the given UUID, or null when it is absent or the
        /// lookup fails.
        /// </summary>
        public static async Task<GattCharacteristic> GetGattCharacteristic(GattDeviceService service, Guid uuid)
        {
            try
            {
                // Uncached asks the device itself rather than the system's cached attribute table.
                var result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                // A failed status returns null without logging; only exceptions reach the log.
                if (result.Status != GattCommunicationStatus.Success)
                {
                    return null;
                }

                // When several characteristics share the UUID, the first one listed wins.
                return result.Characteristics.FirstOrDefault(characteristic => characteristic.Uuid == uuid);
            }
            catch (Exception e)
            {
                Logger.Error($"GetGattCharacteristic({uuid}) {e.Message}", e);
                return null;
            }
        }
    }
}
