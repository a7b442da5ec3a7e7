/*
 * Holds one lazily built SimpleInjector container that creates and hands out a single shared
 * instance per registered service type. The first Get call builds and verifies the container.
 * Dispose later walks every registration and disposes any instance that implements IDisposable,
 * then disposes a view model held outside the container.
 */
namespace TorviLor.Utils
{
    using System;

    using TorviLor.Audio;
    using TorviLor.Audio.Utils;
    using TorviLor.Bluetooth;
    using TorviLor.Dfu;
    using TorviLor.Internal;
    using TorviLor.ViewModel;
    using TorviLor.WebSocket;

    using log4net;

    using SimpleInjector;

    public static class AppCtx
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AppCtx));

        private static Container _container;

        private static bool _disposed;

        /// <summary>
        /// Registration happens once, on the first call. Verify checks every registration up front,
        /// so a service that cannot be built fails on that first call rather than at some later
        /// lookup.
        /// </summary>
        private static Container Container()
        {
            if (_container == null)
            {
                _container = new Container();
                _container.Register<MappingService>(Lifestyle.Singleton);
                _container.Register<DeviceWatcherService>(Lifestyle.Singleton);
                _container.Register<HapticFeedbackPlayer>(Lifestyle.Singleton);
                _container.Register<UpdateService>(Lifestyle.Singleton);
                _container.Register<ConfigHelper>(Lifestyle.Singleton);
                _container.Register<SettingsStore>(Lifestyle.Singleton);
                _container.Register<FirmwareUpdateService>(Lifestyle.Singleton);
                _container.Register<RemoteBypassComponent>(Lifestyle.Singleton);
                _container.Register<AudioToHapticConfig>(Lifestyle.Singleton);
                _container.Register<ChannelWindowManager>(Lifestyle.Singleton);
                _container.Register<AudioToHapticPlayer>(Lifestyle.Singleton);
                _container.Register<AudioDeviceWatcher>(Lifestyle.Singleton);
                _container.Register<GaComponent>(Lifestyle.Singleton);
                _container.Register<StudioReceiver>(Lifestyle.Singleton);
                _container.Verify();
            }

            return _container;
        }

        public static void Dispose()
        {
            // Repeated calls return here, so instances are disposed at most once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Logger.Info("Dispose()");
            foreach (var producer in Container().GetCurrentRegistrations())
            {
                // Each instance is disposed in its own try, so one failing Dispose does not stop
                // the rest.
                try
                {
                    (producer.GetInstance() as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message ?? "", e);
                }
            }

            try
            {
                // This view model is not registered in the container, so it is disposed
                // separately.
                FeedbackTestViewModel.Instance?.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error("FeedbackTestViewModel", e);
            }
        }

        /// <summary>
        /// Each call for the same registered type returns the same instance.
        /// </summary>
        public static TService Get<TService>() where TService : class
        {
            return Container().GetInstance<TService>();
        }
    }
}
