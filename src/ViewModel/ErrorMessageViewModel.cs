/*
 * Shows a transient message for about five seconds. Instance points to the most recently
 * constructed view-model, so other code can call Notify without holding a reference.
 */
using System.Threading.Tasks;
using TorviLor.Internal;
using TorviLor.Utils;

namespace TorviLor.ViewModel
{
    internal class ErrorMessageViewModel : PropertyChangedBase
    {
        public static ErrorMessageViewModel Instance;
        private long _lastMessageTime;

        public bool IsError { get; set; }
        public string Message { get; set; }
        public ErrorMessageViewModel()
        {
            Instance = this;
        }

        /// <summary>
        /// Each call stamps the time and, after 5000 ms, clears the message only if no newer call
        /// came in the last 4500 ms. For example, a message at 0 ms and another at 2000 ms keep
        /// text showing until the second call clears it at 7000 ms.
        /// </summary>
        public async Task Notify(string message, MessageType type = MessageType.Error)
        {
            _lastMessageTime = Utilities.GetCurrentMillis();
            Utilities.RunOnUiThread(this, () =>
            {
                IsError = type == MessageType.Error;
                Message = message;
                OnPropertyChanged("IsError");
                OnPropertyChanged("Message");
            });

            await Task.Delay(5000);
            if (Utilities.GetCurrentMillis() - _lastMessageTime > 4500)
            {
                Utilities.RunOnUiThread(this, () =>
                {
                    Message = null;
                    IsError = false;
                    OnPropertyChanged("IsError");
                    OnPropertyChanged("Message");
                });
            }
        }
    }
}
