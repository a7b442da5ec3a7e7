/*
 * Exposes the studio receiver's active session count for the view. The count is refreshed, with a
 * change notification, whenever the server reports a client connection change.
 */
using System;
using TorviLor.Bluetooth;
using TorviLor.Internal;
using TorviLor.Utils;
using TorviLor.WebSocket;
using log4net;
using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;

namespace TorviLor.ViewModel
{
    public class StudioReceiverViewModel : PropertyChangedBase, IDisposable
    {
        public int NumberOfActiveClients { get; private set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(StudioReceiverViewModel));

        public StudioReceiverViewModel()
        {
            var server = AppCtx.Get<StudioReceiver>();

            server.ClientConnectionChanged += () =>
            {
                NumberOfActiveClients = server.ActiveSessionCount;
                OnPropertyChanged(nameof(NumberOfActiveClients));
            };
            // The initial count is read after subscribing and without a change notification.
            NumberOfActiveClients = server.ActiveSessionCount;
        }
        
        /// <summary>
        /// Only writes a log entry.
        /// </summary>
        public void Dispose()
        {
            _logger.Info($"Dispose()");
        }
    }
}
