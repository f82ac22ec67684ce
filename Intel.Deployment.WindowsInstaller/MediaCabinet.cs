/*
 * Represents a cabinet named in the media rows of an installer database and unpacks chosen files
 * from it. Instances come only from GetMediaCabinet, which reuses a cached instance with the same
 * id and installer handle from a static list. Most derived data, such as media rows, file rows,
 * paths and cabinet info, is computed on first read and then kept. For an id starting with '#',
 * the first ExtractFiles call writes the stream from the database's _Streams table to a temporary
 * file named after the product code, then unpacks the files with CabInfo. Disposing removes the
 * instance from the cache and deletes the temporary cabinet and contents folder.
 */
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Intel.Deployment.WindowsInstaller
{
    public class MediaCabinet : Disposable, IEquatable<MediaCabinet>
    {
        /// <summary>
        /// Shared across all database contexts; entries leave it only when disposed, so an
        /// undisposed cabinet stays reachable from here.
        /// </summary>
        private static List<MediaCabinet> _AllMediaCabinets;
        private List<MediaRow> _MediaRows;
        private List<FileRow> _Files;
        private string _FullPath;
        private string _ExtractedFilename;
        private string _ExtractedFullPath;
        private string _ExtractedContentsFullPath;
        private CabInfo _CabinetInfo;

        /// <summary>
        /// Private, so every instance passes through GetMediaCabinet and its cache. For id
        /// "#Data1.cab" the cabinet is embedded and Filename is "Data1.cab"; an id without '#'
        /// keeps its full text as Filename.
        /// </summary>
        private MediaCabinet(string id, MsiDatabaseQueryContext context)
        {
            Context  = context;
            Id       = id;
            IsEmbedded = id.StartsWith("#");
            Filename   = IsEmbedded ? id.Substring(1) : id;
        }

        private MsiDatabaseQueryContext Context { get; set; }
        /// <summary>
        /// Filled once from the media table by comparing with the == operator below, so rows match
        /// on id and installer handle; later changes to the table are not seen.
        /// </summary>
        public List<MediaRow> MediaRows { get { return _MediaRows ?? (_MediaRows = MediaTable.GetTable(Context).Where(mediaRow => mediaRow.MediaCabinet == this).ToList()); } }
        public string Id { get; set; }
        public bool IsEmbedded { get; private set; }
        public string Filename { get; set; }
        public List<FileRow> Files
        {
            // A file belongs here when its media row's cabinet compares equal to this one; the
            // list is built once and then reused.
            get { return _Files ?? (_Files = FileTable.GetTable(Context).Where(fileRow => fileRow.Media.MediaCabinet == this).ToList()); }
        }
        public string FullPath
        {
            get
            {
                // Only a non-null path is kept, so when the database file cannot be found, the
                // lookup runs again on the next read.
                if (_FullPath == null)
                {
                    if (IsEmbedded)
                    {
                        _FullPath = ExtractedFullPath;
                    }
                    else
                    {
                        // A non-embedded cabinet is looked for in the folder that holds the
                        // database file.
                        if (File.Exists(Context.Database?.FilePath))
                        {
                            _FullPath = Path.Combine(Directory.GetParent(Context.Database.FilePath)?.FullName ?? "", Filename);
                        }
                    }
                }
                return _FullPath;
            }
        }
        public string ExtractedFilename
        {
            // Prefixing the product code, as in <ProductCode>-Data1.cab, keeps same-named cabinets
            // of different products apart in the shared temp folder.
            get { return _ExtractedFilename ?? (_ExtractedFilename = String.Format("{0}-{1}", MsiProperties.GetProductCode(Context.Database), Filename)); }
        }
        public string ExtractedFullPath
        {
            get { return _ExtractedFullPath ?? (_ExtractedFullPath = Path.Combine(Path.GetTempPath(), ExtractedFilename)); }
        }
        public string ExtractedContentsFullPath
        {
            get { return _ExtractedContentsFullPath ?? (_ExtractedContentsFullPath = ExtractedFullPath + ".contents"); }
        }
        private CabInfo CabinetInfo
        {
            // GetCabinetInfo first runs on first use, so the stream is extracted by the first
            // ExtractFiles call; if it throws, nothing is cached and the next call tries again.
            get { return _CabinetInfo ?? (_CabinetInfo = GetCabinetInfo()); }
        }

        private static List<MediaCabinet> AllMediaCabinets
        {
            get { return _AllMediaCabinets ?? (_AllMediaCabinets = new List<MediaCabinet>()); }
        }

        public static MediaCabinet GetMediaCabinet(string id, MsiDatabaseQueryContext context)
        {
            // A cached entry whose context is no longer available is passed over but not removed,
            // so a new instance for the same id is created and added beside it.
            MediaCabinet cachedCab = AllMediaCabinets.FirstOrDefault(medCab =>
                                        medCab.Id == id &&
                                        medCab.Context.IsAvailable &&
                                        context.InstallerHandle.Equals(medCab.Context.InstallerHandle));
            if (cachedCab == null) {
                cachedCab = new MediaCabinet(id, context);
                AllMediaCabinets.Add(cachedCab);
            }

            return cachedCab;
        }

        public CabInfo GetCabinetInfo()
        {
            if (IsEmbedded)
            {
                // An existing temp file is reused rather than written again.
                if (!File.Exists(FullPath))
                {
                    // Copies the Data column of the _Streams row whose Name equals Filename into
                    // the file at FullPath.
                    MsiProperties.GetStreamValue(Context.Database, "_Streams",
                        "Data",
                        String.Format("Name='{0}'", Filename),
                        FullPath);
                }
            }
            else
            {
                throw new NotImplementedException("Non-embedded cab files not yet supported.");
            }

            if (!File.Exists(FullPath))
            {
                throw new FileNotFoundException("The cabinet file could not be located: " + Id, FullPath);
            }

            Log.WriteLine("{0} media cabinet. {1}: {2}", IsEmbedded ? "Extracted" : "Found", Id, FullPath);

            return new CabInfo(FullPath);
        }

        public void ExtractFiles()
        {
            ExtractFiles(null, null);
        }

        public void ExtractFiles(IEnumerable<FileRow> fileRows)
        {
            ExtractFiles(fileRows, null);
        }

        public void ExtractFiles(EventHandler<ArchiveProgressEventArgs> progressHandler)
        {
            ExtractFiles(null, progressHandler);
        }

        public void ExtractFiles(IEnumerable<FileRow> fileRows, EventHandler<ArchiveProgressEventArgs> progressHandler)
        {
            // Rows from other cabinets are dropped and duplicates removed. Null selects every file
            // of this cabinet, while a non-null list with no matching rows unpacks nothing. The
            // filtered query is deferred, so it is enumerated again by the logging and by each
            // Select below.
            fileRows = fileRows?.Where(row => row.Media.MediaCabinet == this).Distinct();
            fileRows = fileRows ?? Files;
            LogFileExtraction(fileRows);
            // Both lists come from the same rows in the same order, so each member id pairs with
            // the ExtractPath at the same index; no destination directory is given.
            CabinetInfo.UnpackFiles(fileRows.Select(fileRow => fileRow.Id).ToList(), null, fileRows.Select(fileRow => fileRow.ExtractPath).ToList(), progressHandler);
        }

        private void LogFileExtraction(IEnumerable<FileRow> fileRows)
        {
            Log.WriteLine("Extracting files:");
            Log.WriteLine("        Cabinet: " + Id);
            Log.WriteLine("   Cabinet Path: " + FullPath);
            Log.WriteLine("    Destination: " + ExtractedContentsFullPath);
            // Pads ids to the longest one so names line up; an empty row list logs no names.
            var longestFileRowId = fileRows.Select(row => row.Id.Length).DefaultIfEmpty().Max();
            // For a longest id of 8 characters the format becomes "    {0,-8}: {1}", left-aligning
            // every id in an 8-wide column.
            var logLine = "    {0,-" + longestFileRowId + "}: {1}";
            foreach (var fileRow in fileRows)
            {
                Log.WriteLine(logLine, fileRow.Id, fileRow.FileName);
            }
        }

        public static bool operator ==(MediaCabinet obj1, MediaCabinet obj2)
        {
            return Equals(obj1, obj2);
        }

        public static bool operator !=(MediaCabinet obj1, MediaCabinet obj2)
        {
            return !Equals(obj1, obj2);
        }

        public static bool Equals(MediaCabinet obj1, MediaCabinet obj2)
        {
            // Reference equality comes first, so an instance always equals itself even after its
            // context becomes unavailable. Otherwise equality needs the same Id, two available
            // contexts and equal installer handles.
            if ((object)obj1 == (object)obj2) return true;
            if ((object)obj1 == null || (object)obj2 == null) return false;
            return  obj1.Id == obj2.Id &&
                    obj1.Context.IsAvailable &&
                    obj2.Context.IsAvailable &&
                    obj1.Context.InstallerHandle.Equals(obj2.Context.InstallerHandle);
        }

        public bool Equals(MediaCabinet other) { return Equals(this, other); }

        public override bool Equals(object other) { return other is MediaCabinet && Equals(this, other as MediaCabinet); }

        /// <summary>
        /// Hashing on Id alone agrees with Equals, since equal cabinets always share an Id.
        /// </summary>
        public override int GetHashCode() { return this.Id.GetHashCode(); }

        protected override void FreeManagedResources()
        {
            // The extracted cabinet and contents folder are deleted before the base disposal runs.
            // The cabinet leaves the cache and forgets its cabinet info, so a later request
            // extracts it again.
            AllMediaCabinets.Remove(this);
            _CabinetInfo = null;
            // Reading ExtractedFullPath here computes it if it was never read, which queries the
            // product code from the database.
            if (File.Exists(ExtractedFullPath))
            {
                File.Delete(ExtractedFullPath);
            }
            if (Directory.Exists(ExtractedContentsFullPath))
            {
                Directory.Delete(ExtractedContentsFullPath, recursive: true);
            }
            base.FreeManagedResources();
        }
    }
}
