using System;

namespace BrickWizardBridge
{
    public delegate void StatusUpdateEventHandler(StatusUpdate status);

    public class StatusUpdate
    {
        public StatusUpdate(String text, UInt32? progress, Boolean completed = false, String error = null)
        {
            Text = text;
            Progress = progress;
            Completed = completed;
            Error = error;
        }

        public String Text { get; }

        /// <summary>
        /// From 0 to 100, or null when the progress is not known.
        /// </summary>
        public UInt32? Progress { get; }

        public Boolean Completed { get; }

        /// <summary>
        /// What went wrong when the search failed, otherwise null.
        /// </summary>
        public String Error { get; }

        public Boolean Failed => Error != null;
    }
}
