using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Deployment.WindowsInstaller
{
    /// <summary>
    /// Row of the Media table, keyed by DiskId.
    /// </summary>
    [MsiDatabaseRow("DiskId")]
    public class MediaRow : MsiDatabaseRow<MediaRow>, IDisposable
    {
        private List<FileRow> _Files = null;
        private MediaCabinet _MediaCabinet = null;

        [MsiDatabaseColumn]
        public int LastSequence { get; set; }

        [MsiDatabaseColumn]
        public string Cabinet { get; set; }

        // Opened on first use and kept until the row is disposed.
        public MediaCabinet MediaCabinet => _MediaCabinet ?? (_MediaCabinet = MediaCabinet.GetMediaCabinet(Cabinet, Context));
        // Scans the whole File table once and then caches the files whose media resolves to this
        // row.
        public List<FileRow> Files => _Files ?? (_Files = FileTable.GetTable(Context).Where(row => row.Media == this).ToList());


        #region IDisposable Support
        private bool disposedValue = false;
        /// <summary>
        /// Releases the resources
        /// </summary>
        /// <param name="disposing">Whether the unmanaged object should be disposed</param>
        /// <remarks>For now, only used to dispose this media's media cabinet file, if it exists</remarks>
        protected void Dispose(bool disposing)
        {
            // A second Dispose does nothing.
            if(this.disposedValue) { return; }
            if(disposing)
            {
                // Reading MediaCabinet here will create the cabinet if it was never opened, so
                // disposing may do work.
                this.MediaCabinet?.Dispose();
            }
            this.disposedValue = true;
        }
        /// <summary>
        /// Releases the resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
