/*
 * Maps one File table row onto typed properties and works out, on first use, its file name, its
 * media row, where it is extracted and where it is installed. The media row is found by sequence
 * number. ExtractPath and Extract both go through that media's cabinet, so a Media table row
 * covering this Sequence must exist before either is used.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Intel.Deployment.WindowsInstaller
{
    [DataContract]
    [MsiDatabaseRow("File")]
    public class FileRow : MsiDatabaseRow<FileRow>
    {
        private string _FileName;
        private string _ExtractPath;
        private string _TargetPath;
        private MediaRow _Media;

        [MsiDatabaseColumn("FileName")]
        private string RawFileName { get; set; }

        /// <summary>
        /// Keeps the text after the last '|', so a raw value of "A.TXT|Alpha.txt" yields
        /// "Alpha.txt", and a value without '|' comes back whole; the result is cached after the
        /// first read.
        /// </summary>
        public string FileName => _FileName ?? (_FileName = RawFileName.Split('|').Last());

        [MsiDatabaseColumn("FileSize")]
        public long FileSize { get; private set; }

        [MsiDatabaseColumn("Version")]
        public string Version { get; private set; }

        [MsiDatabaseColumn("Attributes")]
        public Microsoft.Deployment.WindowsInstaller.FileAttributes Attributes { get; private set; }

        [MsiDatabaseColumn("Sequence")]
        public int Sequence { get; private set; }

        public string ExtractPath => _ExtractPath ?? (_ExtractPath = _Path.Combine(Media.MediaCabinet.ExtractedContentsFullPath, Id, FileName));

        [DataMember]
        public string TargetPath
        {
            get
            {
                // First asks the installer session to format the file key; when there is no
                // session or the result is blank, falls back to the component directory's target
                // path joined with FileName.
                if (_TargetPath == null)
                {
                    if(Context.Session != null)
                    {
                        _TargetPath = Context.Session.Format($"[#{Id}]");
                    }
                    if(_String.IsBlank(_TargetPath))
                    {
                        _TargetPath = Path.Combine(Component.Directory.TargetPath, FileName);
                    }
                }
                return _TargetPath;
            }
            private set
            {
                _TargetPath = value;
            }
        }

        public MediaRow Media => _Media ?? (_Media = GetMedia());
        public DirectoryRow Directory => Component.Directory;

        private MediaRow GetMedia()
        {
            // Picks the media row with the smallest LastSequence not below this Sequence: with
            // rows ending at 10 and 25, Sequence 12 selects the row ending at 25, and Sequence 30
            // finds none and throws.
            var media = MediaTable.GetTable(Context).Where(row => row.LastSequence >= Sequence).OrderBy(row => row.LastSequence).FirstOrDefault();
            if(media == default(MediaRow))
            {
                throw new IndexOutOfRangeException($"A Media table row could not be found for a file row with Sequence '{Sequence}'.");
            }
            return media;
        }

        internal static bool IsValidFileSequence(int sequence) => 1 <= sequence && sequence <= int.MaxValue;
        internal static bool IsValidFileSize(int filesize) => 0 <= filesize && filesize <= int.MaxValue;

        public void Extract()
        {
            Media.MediaCabinet.ExtractFiles(new[] { this });
        }

        public string GetRelativePathFrom(DirectoryRow directory)
        {
            return Path.Combine(Component.Directory.GetRelativePathFrom(directory), this.FileName);
        }
    }
}
