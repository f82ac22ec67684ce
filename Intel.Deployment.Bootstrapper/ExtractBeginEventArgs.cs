using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Event arguments for the ExtractBegin event.
    /// </summary>
    [Serializable]
    public class ExtractBeginEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Creates a new instance of the ExtractBeginEventArgs class.
        /// </summary>
        public ExtractBeginEventArgs()
        {
        }
    }
}
