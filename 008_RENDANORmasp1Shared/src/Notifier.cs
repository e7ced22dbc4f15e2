using System;

namespace RENDANOR.masp1.Shared
{
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Base class of everything that reports progress; every message goes to the one static
    /// StatusUpdated event, where a window adds it to its log.
    /// </summary>
    public class Notifier
    {
        public static event EventHandler<StatusEventArgs> StatusUpdated;

        public static void PublishMessage(string text)
        {
            StatusUpdated?.Invoke(null, new StatusEventArgs(text));
        }
    }
}
