using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Additional arguments for ExtractComplete event.
    /// </summary>
    [Serializable]
    public class ExtractCompleteEventArgs : StatusEventArgs
    {
        /// <summary>
        /// Creates a new instance of the ExtractCompleteEventArgs class.
        /// </summary>
        /// <param name="status">Status code for the extract phase. S_OK represents success.</param>
        public ExtractCompleteEventArgs(int status) : base(status)
        {
        }
    }
}
