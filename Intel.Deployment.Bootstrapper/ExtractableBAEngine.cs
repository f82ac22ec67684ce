/*
 * Adds extension methods to Engine that copy driver and payload files out of the running bundle
 * into a destination folder, reporting begin, progress and completion to the current BA through
 * IExtractableBootstrapperApplication. Each public entry point stores the engine in a static
 * field, raises begin, runs the extraction only when begin returned 0, and then raises complete
 * with a status code. DoExtract unbinds the bundle into a temp folder, reads the extraction
 * mappings, keeps those whose condition holds and dispatches them by source type. For MSI
 * packages, driver files come out of embedded cabinets, destination paths are built per driver
 * row, and the files are copied. The Async variants run the same sequence on a new thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading; // Thread
using Microsoft.Deployment.Compression;
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Intel.Deployment.WindowsInstaller;
using FileRow = Intel.Deployment.WindowsInstaller.FileRow;
using Intel.Tools.DeviceManager;
using Microsoft.Deployment.WindowsInstaller;
using Database = Microsoft.Deployment.WindowsInstaller.Database;
using System.IO;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace Intel.Deployment.Bootstrapper
{
    public static partial class ExtractableBAEngine
    {
        /// <summary>
        /// Status sent to OnExtractComplete when a handler cancels; 0 means success.
        /// </summary>
        private const int ERROR_CANCELLED = 1223;
        /// <summary>
        /// Status reported for any failure other than cancellation.
        /// </summary>
        private const int ERROR_EXCEPTION = SDPError.Extract;

        /// <summary>
        /// Set by every public entry point and read by DoExtract to evaluate mapping conditions, so
        /// the engine of the most recent call is the one used.
        /// </summary>
        private static Engine Engine;
        
        /// <summary>
        /// Returns as soon as the thread starts; the caller learns the outcome only through the
        /// ExtractComplete event.
        /// </summary>
        public static void ExtractAsync(this Engine engine, string destination)
        {
            Thread workingThread = new Thread(() =>
            {
                // Exceptions are already dealt with in the main method; don't take any chances here.
                try { engine.Extract(destination); }
                catch (Exception e) { Log.WriteException(e); }
            });
            
            workingThread.Start();
        }
        
        public static void ExtractAsync(this Engine engine, Folder destination)
        {
            Thread workingThread = new Thread(() =>
            {
                // Exceptions are already dealt with in the main method; don't take any chances here.
                try { engine.Extract(destination); }
                catch (Exception e) { Log.WriteException(e); }
            });
            
            workingThread.Start();
        }
        
        /// <summary>
        /// Complete is raised in every case, so the BA always sees the end of the operation even
        /// when begin was cancelled or threw.
        /// </summary>
        public static void Extract(this Engine engine, string destination)
        {
            Engine = engine;

            // A Cancel from the begin handler yields 1223 here, so the extraction is skipped but
            // complete is still raised with that code.
            int error = DoExtractBegin();

            if (error == 0)
            {
                Folder destinationFolder = new Folder(destination);
                error = DoExtract(destinationFolder);
            }

            DoExtractComplete(error);
        }
        
        public static void Extract(this Engine engine, Folder destination)
        {
            Engine = engine;
            
            int error = DoExtractBegin();
            
            if (error == 0)
            {
                error = DoExtract(destination);
            }
            
            DoExtractComplete(error);
        }
        
        /// <summary>
        /// Returns 0 to continue, ERROR_CANCELLED when the begin handler returns Cancel, or
        /// ERROR_EXCEPTION when the call throws, including a failed cast if BA.Current does not
        /// implement the interface.
        /// </summary>
        private static int DoExtractBegin()
        {
            try
            {
                if (((IExtractableBootstrapperApplication) BA.Current).OnExtractBegin() == Result.Cancel)
                    return ERROR_CANCELLED;
                
                return 0;
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                return ERROR_EXCEPTION;
            }
        }

        /// <summary>
        /// infOnly limits extraction to each driver's setup file; a non-null mupMappings switches
        /// to per-OS MUP destinations; appendInfInfoToPath prefixes each relative path with the INF
        /// file name and version.
        /// </summary>
        private static int DoExtract(Folder destination, bool infOnly = false, List<MupMapping> mupMappings = null, bool appendInfInfoToPath = true)
        {
            try
            {
                // The temp folder must outlive all three extraction steps, because every mapping's
                // SourceFile points into it; disposal at the end of the using block removes it.
                using (TempFolder bundleTempFolder = UnbindToTempFolder())
                {
                    // Mappings whose condition the engine evaluates as false are dropped here;
                    // GetAll turns an empty condition into "1", so unconditioned mappings are
                    // always kept.
                    List<ExtractionMapping> mappings = ExtractionMapping.GetAll(bundleTempFolder.FullName, mupMappings, destination)
                        .Where(mapping => Engine.EvaluateCondition(mapping.Condition))
                        .ToList();
                    List<ExtractionMapping> uxPayloadMappings = mappings.Where(mapping => mapping.SourceType == ExtractSource.UXPayload).ToList();
                    List<ExtractionMapping> exePackageMappings = mappings.Where(mapping => mapping.SourceType == ExtractSource.ExePackage).ToList();
                    List<ExtractionMapping> msiPackageMappings = mappings.Where(mapping => mapping.SourceType == ExtractSource.MsiPackage).ToList();

                    // MUP mode is signalled to each step only by mupMappings being non-null.
                    if (uxPayloadMappings.Any())
                        ExtractFromUXPayloads(uxPayloadMappings, mupExtract: mupMappings != null);
                    if (exePackageMappings.Any())
                        ExtractFromExePackages(exePackageMappings, mupExtract: mupMappings != null);
                    if (msiPackageMappings.Any())
                        ExtractFromMsiPackages(msiPackageMappings, infOnly, mupMappings != null, appendInfInfoToPath);
                }
            }
            catch (OperationCanceledException e)
            {
                // OperationCanceledException is a child of SystemException, so this must come before;
                // we don't want to show the exception in the exception dialog if it was cancelled.
                Log.WriteException(e);
                // This also covers a Cancel returned from the progress handler during cabinet
                // extraction.
                return ERROR_CANCELLED;
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                return ERROR_EXCEPTION;
            }

            // Reached only when every extraction step finished without throwing.
            return 0;
        }
        
        /// <summary>
        /// Exceptions thrown by the BA's completion handler are logged and swallowed so they never
        /// leave the public Extract methods.
        /// </summary>
        private static void DoExtractComplete(int error)
        {
            try
            {
                ((IExtractableBootstrapperApplication) BA.Current).OnExtractComplete(error);
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
        }

        private static void ExtractFromMsiPackages(List<ExtractionMapping> extractionMappings,
            bool infOnly, bool mupExtract, bool appendInfInfoToPath)
        {
            // Groups the mappings by MSI file, so the database is opened once per distinct package
            // even when several mappings name it; for example, two mappings on the same MSI share
            // one pass.
            foreach (string msiFile in _Path.DistinctPaths(extractionMappings.Select(mapping => mapping.SourceFile)).ToList())
            {
                List<ExtractionMapping> msiExtractionMaps = extractionMappings.Where(mapping => PathComparer.IsEquivalent(msiFile, mapping.SourceFile)).ToList();
                using (Database database = new Database(msiFile, DatabaseOpenMode.ReadOnly))
                {
                    ExtractFromMsiPackage(database, msiExtractionMaps, infOnly, mupExtract, appendInfInfoToPath);
                    // Copying runs after ExtractFromMsiPackage has filled each mapping's
                    // ExtractedFileMappings, and still inside the using block for this package.
                    CopyFilesToDestination(msiExtractionMaps);
                }
            }
        }

        private static void ExtractFromMsiPackage(Database database, List<ExtractionMapping> extractionMappings,
            bool infOnly, bool mupExtract, bool appendInfInfoToPath)
        {
            List<DriverRow> driverRows =  DriverTable.GetTable(database).Rows;
            // With infOnly, only each driver's setup file is taken; otherwise every file of every
            // driver. Distinct makes a file shared by several drivers extract once.
            List<FileRow> fileRows = (infOnly
                ? driverRows.Select(row => row.SetupFile)
                : driverRows.SelectMany(row => row.Files))
                .Distinct().ToList();

            List<MediaCabinet> cabinets = fileRows.Select(file => file.Media.MediaCabinet).Distinct().ToList();
            
            // One file in a non-embedded cabinet rejects the whole package; the
            // NotSupportedException becomes ERROR_EXCEPTION in DoExtract.
            if (fileRows.Any(file => !file.Media.MediaCabinet.IsEmbedded))
                throw new NotSupportedException("Extraction is only supported for files in embedded cabinets.");
            else
            {
                // Each cabinet is given the full file list. The progress callback may throw
                // OperationCanceledException here, which aborts the remaining cabinets.
                cabinets.ForEach(row => row.ExtractFiles(fileRows, CabInfo_ExtractProgress));
            }
            
            // This must run before destinations are built, because it rewrites the
            // RelativeFilePaths that those destinations are built from.
            if(appendInfInfoToPath)
                ExtractFromMsiPackage_AppendInfInfoToPath(driverRows);
            if (mupExtract)
                ExtractFromMsiPackage_MupExtract(extractionMappings, driverRows, fileRows);
            else
            {
                // Each mapping is tried against each driver row. An empty ResourceId selects every
                // driver; otherwise the pattern is matched unanchored against the driver Id, so it
                // can match part of that Id.
                foreach (ExtractionMapping extractionMapping in extractionMappings)
                {
                    foreach (DriverRow driverRow in driverRows)
                    {
                        if (_String.IsNullOrWhiteSpace(extractionMapping.ResourceId) ||
                            Regex.IsMatch(driverRow.Id, extractionMapping.ResourceId))
                        {
                            // Restricting to fileRows keeps infOnly runs to the driver's setup
                            // file; each destination is the mapping's Destination joined with that
                            // file's path relative to the driver.
                            foreach (FileRow file in fileRows.Where(row => driverRow.Files.Contains(row)))
                            {
                                extractionMapping.ExtractedFileMappings.Add(new ExtractedFileMapping
                                {
                                    Source = file.ExtractPath,
                                    Destination = _Path.Combine(extractionMapping.Destination, driverRow.RelativeFilePaths[file.Id])
                                });
                            }
                        }
                    }
                }
            }
        }

        private static void ExtractFromMsiPackage_AppendInfInfoToPath(List<DriverRow> driverRows)
        {
            foreach (DriverRow driverRow in driverRows)
            {
                string infVersion;
                using (InfFile inf = new InfFile(driverRow.SetupFile.ExtractPath))
                {
                    infVersion = inf.Version.Version.ToString();
                }

                foreach (FileRow file in driverRow.Files)
                {
                    driverRow.RelativeFilePaths[file.Id] = _Path.Combine(driverRow.SetupFile.FileName,
                        infVersion, driverRow.RelativeFilePaths[file.Id]);
                }
            }
        }

        /// <summary>
        /// Unlike the plain path, files are rooted at each MUP mapping's own Destination, and a
        /// driver is included only when its INF reports it installable on that mapping's OS type,
        /// architecture, version and product type. As a result, one driver can be copied to several
        /// OS folders.
        /// </summary>
        private static void ExtractFromMsiPackage_MupExtract(List<ExtractionMapping> extractionMappings,
                                                             List<DriverRow> driverRows, List<FileRow> fileRows)
        {
            foreach (ExtractionMapping extractionMapping in extractionMappings)
            {
                foreach (MupMapping mupMapping in extractionMapping.MupMappings)
                {
                    foreach (DriverRow driverRow in driverRows)
                    {
                        if (_String.IsNullOrWhiteSpace(extractionMapping.ResourceId) ||
                            Regex.IsMatch(driverRow.Id, extractionMapping.ResourceId))
                        {
                            // The INF is reopened for every combination of mapping, MUP mapping
                            // and matching driver.
                            using (InfFile inf = new InfFile(driverRow.SetupFile.ExtractPath))
                            {
                                if (inf.IsInstallableOnOS(mupMapping.OSNT,
                                    mupMapping.OSArchitecture,
                                    mupMapping.OSVersion,
                                    mupMapping.OSProductType))
                                {
                                    foreach (FileRow file in fileRows.Where(row => driverRow.Files.Contains(row)))
                                    {
                                        extractionMapping.ExtractedFileMappings.Add(new ExtractedFileMapping
                                        {
                                            Source = file.ExtractPath,
                                            Destination = _Path.Combine(mupMapping.Destination, driverRow.RelativeFilePaths[file.Id])
                                        });
                                    }
                                }
                            }   
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each copy creates missing directories and overwrites any existing destination file.
        /// </summary>
        private static void CopyFilesToDestination(List<ExtractionMapping> extractionMappings)
        {
            foreach (ExtractionMapping extractionMapping in extractionMappings)
                foreach (ExtractedFileMapping extractedFileMapping in extractionMapping.ExtractedFileMappings)
                    extractedFileMapping.Copy();
        }

        public static void ExtractMupAsync(this Engine engine, string destination)
        {
            Thread workingThread = new Thread(() =>
            {
                // Exceptions are already dealt with in the main method; don't take any chances here.
                try { engine.ExtractMup(destination); }
                catch (Exception e) { Log.WriteException(e); }
            });
            
            workingThread.Start();
        }
        
        public static void ExtractMupAsync(this Engine engine, Folder destination)
        {
            Thread workingThread = new Thread(() =>
            {
                // Exceptions are already dealt with in the main method; don't take any chances here.
                try { engine.ExtractMup(destination); }
                catch (Exception e) { Log.WriteException(e); }
            });
            
            workingThread.Start();
        }
        
        /// <summary>
        /// Same begin, extract, complete sequence as Extract, but the extraction step first loads
        /// the MUP mappings for the destination.
        /// </summary>
        public static void ExtractMup(this Engine engine, string destination)
        {
            Engine = engine;

            int error = DoExtractBegin();

            if (error == 0)
            {
                Folder destinationFolder = new Folder(destination);
                error = DoExtractMup(destinationFolder);
            }

            DoExtractComplete(error);
        }
        
        public static void ExtractMup(this Engine engine, Folder destination)
        {
            Engine = engine;
            
            int error = DoExtractBegin();
            
            if (error == 0)
            {
                error = DoExtractMup(destination);
            }
            
            DoExtractComplete(error);
        }

        /// <summary>
        /// Attempts to retrieve the MupMappings and extract based on those mappings and <see cref="ExtractionMapping"/> ids.
        /// </summary>
        /// <param name="destination">The destination folder to extract to.</param>
        /// <returns/>
        private static int DoExtractMup(Folder destination)
        {
            List<MupMapping> mupMappings = null;

            // If loading fails, extraction never starts; the caller still raises complete with
            // ERROR_EXCEPTION.
            try { mupMappings = MupMapping.GetAll(destination); }
            catch (Exception e)
            {
                // MupMapping.GetAll throws informational exceptions.
                Log.WriteException(e);
                return ERROR_EXCEPTION;
            }
            
            // MUP extraction takes all driver files and keeps the INF name and version prefix on
            // paths.
            return DoExtract(destination, false, mupMappings);
            
        }

        public static void ExtractInfAsync(this Engine engine, string destination)
        {
            Thread workingThread = new Thread(() =>
                {
                    // Exceptions are already dealt with in the main method; don't take any chances here.
                    try { engine.ExtractInf(destination); }
                    catch (Exception e) { Log.WriteException(e); }
                });
            
            workingThread.Start();
        }
        
        public static void ExtractInfAsync(this Engine engine, Folder destination)
        {
            Thread workingThread = new Thread(() =>
                {
                    // Exceptions are already dealt with in the main method; don't take any chances here.
                    try { engine.ExtractInf(destination); }
                    catch (Exception e) { Log.WriteException(e); }
                });
            
            workingThread.Start();
        }
        
        public static void ExtractInf(this Engine engine, string destination, bool suppressEvents = false)
        {
            engine.ExtractInf(new Folder(destination), suppressEvents);
        }
        
        /// <summary>
        /// When suppressEvents is true, neither begin nor complete is raised, and the resulting
        /// status is discarded; failures are then visible only in the log.
        /// </summary>
        public static void ExtractInf(this Engine engine, Folder destination, bool suppressEvents = false)
        {
            int error = 0;
            
            Engine = engine;
            
            if (!suppressEvents)
                error = DoExtractBegin();
            
            
            if (error == 0)
            {
                error = DoExtractInf(destination);
            }
            
            if (suppressEvents) return;

            DoExtractComplete(error);
        }

        /// <summary>
        /// Retrieves the InfOnlyMapping and extracts based on that mapping and <see cref="ExtractionMapping"/> ids.
        /// </summary>
        /// <param name="destination">The destination folder to extract to.</param>
        /// <returns/>
        private static int DoExtractInf(Folder destination)
        {
            // INF-only extraction uses no MUP mappings and leaves relative paths without the INF
            // name and version prefix.
            return DoExtract(destination, infOnly: true, appendInfInfoToPath: false);
        }
        
        /// <summary>
        /// Unbinds the bundle to a temporary folder.
        /// </summary>
        private static TempFolder UnbindToTempFolder()
        {
            // Disposal of the temp folder is left to the caller; an exception during unbinding
            // disposes it here before it is rethrown.
            TempFolder tempFolder = TempFolder.Create();
            // Ownership passes to the caller only on success; on failure the folder is disposed
            // here and the exception is rethrown.
            try
            {
                Log.WriteLine("Unbinding to temporary folder: " + tempFolder.FullName);
                Unbinder unbinder = new Unbinder();
                // Unbinds the running bundle executable into the temp folder; GetAll later reads
                // UX\manifest.xml and AttachedContainer from that folder.
                unbinder.Unbind(BA.Current.Bundle.ExecutableLocation, OutputType.Bundle, tempFolder.FullName);
                unbinder.DeleteTempFiles();
                Log.WriteLine("Unbinding complete.");
            }
            catch
            {
                tempFolder.Dispose();
                throw;
            }

            return tempFolder;
        }

        /// <summary>
        /// The percentage is the truncated ratio of the processed bytes to the total bytes the
        /// archive reports; for example, 750 of 1000 gives 75. A Cancel result is turned into
        /// OperationCanceledException so that it unwinds through the cabinet extraction to
        /// DoExtract.
        /// </summary>
        private static void CabInfo_ExtractProgress(object sender, ArchiveProgressEventArgs e)
        {
            if (((IExtractableBootstrapperApplication)BA.Current).OnExtractProgress(
                                       (int)(100d * ((double)e.FileBytesProcessed / (double)e.TotalFileBytes))) == Result.Cancel)
                throw new OperationCanceledException("The extraction operation has been cancelled.");
        }
    }
}
