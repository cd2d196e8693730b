using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using BrickWizardBridge;

namespace BrickWizard
{
    /// <summary>
    /// Shows one of the search's status streams in a label and a progress bar.
    /// </summary>
    internal class StatusUpdateHandler
    {
        private readonly Label label;
        private readonly ProgressBar progressBar;
        private readonly IErrorHandler errorHandler;
        private readonly Action onComplete;

        public StatusUpdateHandler(Label label, ProgressBar progressBar, IErrorHandler errorHandler, Action onComplete)
        {
            this.label = label;
            this.progressBar = progressBar;
            this.errorHandler = errorHandler;
            this.onComplete = onComplete;
        }

        public void HandleStatusUpdate(StatusUpdate status)
        {
            // The search thread raises the updates, so the controls are changed on their own
            // dispatcher; queued rather than waited for, so that the search is not held up.
            label.Dispatcher.BeginInvoke((Action)(() =>
            {
                label.Content = status.Text;
                progressBar.IsIndeterminate = !status.Progress.HasValue;
                if (status.Progress.HasValue)
                {
                    progressBar.BeginAnimation(RangeBase.ValueProperty,
                        new DoubleAnimation(status.Progress.Value, TimeSpan.FromMilliseconds(250)));
                }

                if (status.Failed)
                {
                    errorHandler.HandleError(status.Error);
                }
                else if (status.Completed)
                {
                    onComplete();
                }
            }));
        }
    }
}
