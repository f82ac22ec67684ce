using System;
using Intel.Deployment.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.IO;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Represents a file outside of the install workspace (or engine cache), that is to be copied to the specified destination.
    /// </summary>
    class ExtractedFileMapping
    {
        /// <summary>
        /// Path of the file already extracted into a working folder.
        /// </summary>
        public string Source { get; set; }
        public string Destination { get; set; }

        /// <summary>
        /// Copies the Source to the Destination.
        /// </summary>
        public void Copy()
        {
            // Missing parent folders are created first because File.Copy will not create them.
            string destinationDirectory = Path.GetDirectoryName(Destination);
            if (!Directory.Exists(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            Log.WriteLine("Copying. Intermediate file: '{0}' Mapped destination: '{1}'", Source, Destination);
            // Overwrites any existing file at the destination.
            File.Copy(Source, Destination, true);
        }
    }
}
