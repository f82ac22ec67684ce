using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Additional arguments for ExtractProgress event.
    /// </summary>
    [Serializable]
    public class ExtractProgressEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Creates a new instance of the ExtractProgressEventArgs class.
        /// </summary>
        /// <param name="progressPercentage">Progress percentage from 0-100. If the progress percentage is set to 100 it does NOT mean the extract phase is done.</param>
        public ExtractProgressEventArgs(int progressPercentage)
        {
            // This is not clamped; the value passed in is stored as given.
            this.ProgressPercentage = progressPercentage;
        }
        /// <summary>
        /// Progress percentage from 0-100. If the progress percentage is set to 100 it does NOT mean the extract phase is done. 
        /// </summary>
        public int ProgressPercentage
        {
            get;
            private set;
        }
    }
}
