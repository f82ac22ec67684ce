/*
 * Copies the engine's extraction percentage into Progress under ProgressMutex. The subscription
 * happens in the constructor even in design mode.
 */
using System;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ExtractProgressViewModel : ProgressViewModel
    {
        public ExtractProgressViewModel()
        {
            BA.Current.ExtractProgress += ExtractModel_Progress;
        }

        private void ExtractModel_Progress(object sender, ExtractProgressEventArgs e)
        {
            // Any exception is logged and does not escape the event handler.
            try
            {
                lock (ProgressMutex)
                {
                    Progress = e.ProgressPercentage;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }
    }
}
