using System;

namespace TransformLib {
    /// <summary>
    /// Accelerometer event data: an empty message is a new reading, any other message an error text.
    /// </summary>
    public class ClassEventArgs : EventArgs {
        public string Message;

        public ClassEventArgs(string message) {
            this.Message = message;
        }
    }
}
