/*
 * Raises FileSendEvent to every subscriber with the center as sender. The event starts with an
 * empty delegate, so raising it with no subscribers does nothing.
 */
using System;

namespace ZapyaEngine
{
    public class FileSendEventArgs : EventArgs
    {
        public FileSendEventArgs()
        {
        }
    }

    public class FileSendEventCenter
    {
        public event EventHandler<FileSendEventArgs> FileSendEvent = delegate { };
        
        public void OnFileSendEvent(FileSendEventArgs e)
        {
            var handler = FileSendEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
