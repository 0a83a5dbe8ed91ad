using System;

namespace Renvaren.UI
{
    /// <summary>
    /// A value entered on the watch for the detail item with Id; VoiceValues holds the spoken
    /// alternatives when the value came from voice input.
    /// </summary>
    public class WearDataReceivedEventArgs : EventArgs
    {
        public WearDetailItemType Type { get; set; }
        public object Value { get; set; }
        public string[] VoiceValues { get; set; }
        public string Id { get; set; }
    }
}
