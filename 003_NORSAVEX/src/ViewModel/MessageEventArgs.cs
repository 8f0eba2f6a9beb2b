using System;

namespace NORSAVEX.ViewModel
{
    /// <summary>A status message for the window.</summary>
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; }

        public MessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
