using System.Windows;

namespace Telreria.Events
{
    /// <summary>
    /// Routed event data carrying the new password value as given.
    /// </summary>
    public class PasswordChangedEventArgs : RoutedEventArgs
    {
        public string NewValue;

        public PasswordChangedEventArgs(string newValue)
        {
            NewValue = newValue;
        }
    }
    /// <summary>
    /// Event arguments for a received message.
    ///     Only contains message property.
    /// </summary>
    public class MessageReceivedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Routed event data carrying the received message text.
        /// </summary>
        public string Message;

        public MessageReceivedEventArgs(string msg)
        {
            Message = msg;
        }
    }
}
