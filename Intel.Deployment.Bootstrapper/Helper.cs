using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    public static class Helper
    {
        /// <summary>
        /// Opens the folder in Explorer, or a file's folder with the file selected; failures are
        /// logged.
        /// </summary>
        public static void LaunchExplorer(string path)
        {
            try
            {
                string arguments = System.IO.File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + path + "\"";
                Process.Start("explorer.exe", arguments)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
        }
    }

    public static class EngineExtensions
    {
        private static readonly object ProgressMutex = new object();

        /// <summary>
        /// The lock that the BA and the progress views take around progress updates.
        /// </summary>
        public static object GetProgressMutex(this Engine engine)
        {
            return ProgressMutex;
        }
    }
}
