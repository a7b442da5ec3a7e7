/*
 * Two message kinds; Error is the zero value, so a default MessageType is Error.
 */
namespace TorviLor.ViewModel
{
    public enum MessageType
    {
        Error,
        Notification
    }
}
