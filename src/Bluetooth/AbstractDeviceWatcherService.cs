/*
 * Tracks a shared list of haptic devices and turns changes to that list into public events for
 * listeners. Subclasses find devices and report them through the protected Trigger helpers. Those
 * helpers update TactosyDevices, which raises CollectionChanged, and that handler hooks each
 * device's PropertyChanged to the abstract TactosyDevicePropertyChanged. The connected-device
 * count and positions are worked out on demand and kept in the process-wide MemoryCache.Default
 * for one second, so reads close together reuse one result. PairAll and UnpairAll act on a
 * snapshot of the list and log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Bhaptics.Tact;
using TorviLor.Internal;
using TorviLor.Utils;
using log4net;
using log4net.Repository.Hierarchy;

namespace TorviLor.Bluetooth
{
    internal abstract class AbstractDeviceWatcherService : IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AbstractDeviceWatcherService));
        protected ObservableCollection<TactosyDevice> TactosyDevices { get; set; }

        public event Action<TactosyDevice> DevicesChanged;
        public event Action<TactosyDevice> DeviceAdded;
        public event Action<TactosyDevice> DeviceRemoved;
        public event Action<TactosyDevice> DeviceConnected;
        public event Action<TactosyDevice> DeviceDisconnected;
        public event Action<TactosyDevice> DevicePositionChanged;

        /// <summary>
        /// MemoryCache.Default is one instance for the whole process, so these keys are shared with
        /// any other code that uses the same strings there.
        /// </summary>
        private readonly ObjectCache _cache = MemoryCache.Default;
        private static CacheItemPolicy CachePolicy
        {
            get
            {
                // A new policy is built on every read so the one-second expiry counts from the
                // moment the value is stored; a single stored policy would keep an expiry time
                // that has already passed.
                return new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(1.0),
                };
            }
        }
        
        private string KEY_CONNECTED_COUNT = "CONNECTED_COUNT";
        private string KEY_CONNECTED_POSITION = "CONNECTED_POSITION";

        protected AbstractDeviceWatcherService()
        {
            TactosyDevices = new ObservableCollection<TactosyDevice>();
            TactosyDevices.CollectionChanged += TactosyDevicesOnCollectionChanged;
        }

        /// <summary>
        /// Keeps each device in the list subscribed to its own PropertyChanged exactly while it is
        /// in the list, so devices that have been removed stop reaching the subclass handler.
        /// </summary>
        protected virtual void TactosyDevicesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Object tactosy in e.NewItems)
                {
                    ((TactosyDevice)tactosy).PropertyChanged += TactosyDevicePropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (Object tactosy in e.OldItems)
                {
                    ((TactosyDevice)tactosy).PropertyChanged -= TactosyDevicePropertyChanged;
                }
            }
        }
        
        protected abstract void TactosyDevicePropertyChanged(object sender, PropertyChangedEventArgs e);

        public TactosyDevice[] GetDevices()
        {
            return TactosyDevices.ToArray();
        }
        
        /// <summary>
        /// Devices are paired one at a time. The first exception stops the loop, so later devices
        /// stay unpaired, and the error is only logged.
        /// </summary>
        public async Task PairAll()
        {
            try
            {
                var tactosyDevices = GetDevices();
                foreach (var tactosyDevice in tactosyDevices)
                {
                    if (!tactosyDevice.Paired)
                    {
                        await tactosyDevice.Pair();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("PairAll() " + e.Message, e);
            }
        }

        public async Task UnpairAll()
        {
            try
            {
                var tactosyDevices = GetDevices();
                foreach (var tactosyDevice in tactosyDevices)
                {
                    // Every device is unpaired, whether or not it is paired.
                    await tactosyDevice.Unpair();
                }

                var configHelper = AppCtx.Get<ConfigHelper>();
                var settingsStore = AppCtx.Get<SettingsStore>();

                // The config and settings stores are cleared only after every unpair succeeds. If
                // an unpair throws, both RemoveAll calls are skipped.
                configHelper.RemoveAll();
                settingsStore.RemoveAll();
            }
            catch (Exception e)
            {
                _logger.Error("UnpairAll() " + e.Message, e);
            }
        }
        
        protected void TriggerAdded(TactosyDevice device)
        {
            // The device is added before Connect is called, so CollectionChanged has already
            // subscribed its PropertyChanged and any status change during connecting reaches
            // TactosyDevicePropertyChanged.
            TactosyDevices.Add(device);
            DeviceAdded?.Invoke(device);
            if (device.Paired)
            {
                device.Connect();
            }
        }


        protected void TriggerChanged(TactosyDevice device)
        {
            DevicesChanged?.Invoke(device);
        }

        protected void TriggerDeviceConnected(TactosyDevice device)
        {
            DeviceConnected?.Invoke(device);
        }

        protected void TriggerDeviceDisconnected(TactosyDevice device)
        {
            DeviceDisconnected?.Invoke(device);
        }


        protected void TriggerRemoved(TactosyDevice device)
        {
            TactosyDevices.Remove(device);
            DeviceRemoved?.Invoke(device);
        }

        protected void TriggerPositionChanged(TactosyDevice device)
        {
            DevicePositionChanged?.Invoke(device);
        }

        public int ConnectedCount
        {
            get
            {
                try
                {
                    // The count is cached as a string, so a missing or expired entry reads as null
                    // and triggers a fresh count.
                    var cacheValue = _cache[KEY_CONNECTED_COUNT] as string;
                    var connectedCount = 0;
                    
                    if (cacheValue == null)
                    {
                        // Example: with three devices, two of them Connected, "2" is cached. Reads
                        // within the next second return 2 even if a device disconnects in between.
                        connectedCount =
                            TactosyDevices.Count(device => device.Connected == ConnectStatus.Connected);
                        _cache.Set(KEY_CONNECTED_COUNT,
                            connectedCount.ToString(),
                            CachePolicy);

                        return connectedCount;
                    }

                    return int.Parse(cacheValue);
                }
                catch (Exception e)
                {
                    _logger.Error("ConnectedCount : " + e.Message);
                    // Any failure, including a parse error, is logged and reported as zero
                    // connected devices.
                    return 0;
                }
            }
        }

        public List<PositionType> ConnectedPositions
        {
            get
            {
                try
                {
                    var positions = _cache[KEY_CONNECTED_POSITION] as List<PositionType>;
                    if (positions == null)
                    {
                        // The set removes duplicates, so two connected devices on the same
                        // position give one entry.
                        var positionSet = new HashSet<PositionType>();
                        // Iterates a copy so that adds or removes on the live collection during
                        // the loop cannot break the enumeration.
                        foreach (var device in TactosyDevices.ToArray())
                        {
                            if (device.Connected == ConnectStatus.Connected)
                            {
                                positionSet.Add(device.PositionType);
                            }
                        }

                        positions = positionSet.ToList();
                        // Callers within the next second get this same list instance back from the
                        // cache.
                        _cache.Set(KEY_CONNECTED_POSITION, positions, CachePolicy);
                        return positions;
                    }

                    return positions;
                }
                catch (Exception e)
                {
                    _logger.Error("ConnectedCount : " + e.Message);
                    return new List<PositionType>();
                }
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
