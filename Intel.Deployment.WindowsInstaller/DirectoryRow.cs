/*
 * Represents a row of the MSI Directory table and builds the directory tree from the
 * Directory_Parent keys. Parent, children, descendant directories and files are computed on first
 * use and cached in the private fields. Descendants are gathered by a recursive walk that shares
 * one list. A target path is resolved from the live session when one is present. Otherwise it
 * falls back to a path formatted from the table, rooted at a bracketed property reference. Setting
 * a target path normalizes it and writes it back to the session. Relative paths are joined from
 * the long directory names, and only from an ancestor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace Intel.Deployment.WindowsInstaller
{
    [MsiDatabaseRow("Directory")]
    public class DirectoryRow : MsiDatabaseRow<DirectoryRow>
    {
        DirectoryRow _Parent;
        List<DirectoryRow> _Children;
        List<DirectoryRow> _DescendantDirectories;
        List<FileRow> _ChildFiles;
        List<FileRow> _DescendantFiles;
        String _TargetPath;
        String _DirectoryName;

        [MsiDatabaseColumn("Directory_Parent")] public String Directory_Parent { get; set; }
        [MsiDatabaseColumn("DefaultDir")] public String DefaultDir { get; set; }

        /// <summary>
        /// The target part of DefaultDir, before any ':' and its source directory, holds the long
        /// name after its last '|'. For example, "PROGRA~1|Program Files:Src" gives "Program Files".
        /// </summary>
        public String DirectoryName { get { return _DirectoryName ?? (_DirectoryName = DefaultDir?.Split(':')[0].Split('|')?.LastOrDefault() ?? String.Empty); } }
        public DirectoryRow ParentDirectory { get { return _Parent ?? (_Parent = Table[Directory_Parent]); } }
        /// <summary>
        /// A child is any row whose Directory_Parent equals this row's Id. The list is built once
        /// and then reused.
        /// </summary>
        public List<DirectoryRow> ChildDirectories { get { return _Children ?? (_Children = Table.Where(row => row.Directory_Parent == Id).ToList()); } }
        public List<DirectoryRow> DescendantDirectories { get { return _DescendantDirectories ?? (_DescendantDirectories = GetDescendantDirectories()); } }
        /// <summary>
        /// Scans the whole File table of the same context and keeps each FileRow whose Directory is
        /// this row.
        /// </summary>
        public List<FileRow> ChildFiles { get { return _ChildFiles ?? (_ChildFiles = FileTable.GetTable(Context).Where(row => row.Directory == this).ToList()); } }
        public List<FileRow> DescendantFiles { get { return _DescendantFiles ?? (_DescendantFiles = GetDescendantFiles()); } }
        /// <summary>
        /// Reading resolves the path once and caches it, including an empty result. Assigning
        /// normalizes the value, pushes it to the session and caches the normalized form, which
        /// keeps its trailing backslash.
        /// </summary>
        public String TargetPath
        {
            get { return _TargetPath ?? (_TargetPath = GetTargetPath()); }
            set { _TargetPath = SetTargetPath(value); }
        }

        /// <summary>
        /// Tries three sources in order, stopping at the first non-blank one: the session property
        /// named by this directory's key, the session's own target path lookup, then a path built
        /// from the table.
        /// </summary>
        String GetTargetPath()
        {
            var path = String.Empty;
            try
            {
                if (Context.Session != null)
                {
                    path = Context.Session[Id];
                    if (path.IsBlank())
                    {
                        // Before costing the session has no target path; the table fallback
                        // below is then used.
                        try { path = Context.Session.GetTargetPath(Id); }
                        catch (InstallerException e) { Log.WriteException(e); }
                    }
                }
                if (path.IsBlank())
                {
                    // The built path begins with a property reference in brackets and is returned
                    // unresolved, for example "[ProgramFilesFolder]\App".
                    path = this.GetFormattedPath();
                }
                if (!path.IsBlank())
                {
                    // Trailing separators are dropped, so "C:\App\" is returned as "C:\App".
                    path = path.TrimEnd('\\');
                }
            }
            catch(Exception e)
            {
                // Any failure is logged and whatever path was found before it is returned.
                Log.WriteException(e);
            }
            return path;
        }

        String SetTargetPath(String targetPath)
        {
            try
            {
                // A relative value is resolved against the current directory. A backslash is then
                // appended, so "C:\App" becomes "C:\App\".
                targetPath = Path.GetFullPath(targetPath);
                if (!targetPath.EndsWith(@"\"))
                {
                    targetPath += @"\";
                }
                if (Context.Session != null)
                {
                    // Without a session only the cached value changes. Errors here are logged, and
                    // the normalized string is still returned and cached.
                    Context.Session.SetTargetPath(Id, targetPath);
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e);
            }
            return targetPath;
        }

        /// <summary>
        /// Returns false for a blank target path and true if the folder already exists. Otherwise
        /// it creates the folder along with any missing parents, and exceptions from creation
        /// propagate.
        /// </summary>
        public bool TryCreate()
        {
            if (TargetPath.IsBlank())
            {
                return false;
            }
            if (Directory.Exists(TargetPath))
            {
                return true;
            }
            return Directory.CreateDirectory(TargetPath).Exists;
        }
        /// <summary>
        /// Fills one shared list: all direct children first, then each child's subtree in turn. For
        /// A with children B and C, where B has child D, the result is B, C, D. Children's own
        /// descendant caches are not filled.
        /// </summary>
        List<DirectoryRow> GetDescendantDirectories(List<DirectoryRow> descendantDirectories = null)
        {
            if(descendantDirectories == null)
            {
                descendantDirectories = new List<DirectoryRow>();
            }
            descendantDirectories.AddRange(ChildDirectories);
            foreach(var childDirectory in ChildDirectories)
            {
                childDirectory.GetDescendantDirectories(descendantDirectories);
            }
            return descendantDirectories;
        }
        /// <summary>
        /// Same walk as for directories: this row's files first, then each child directory's files
        /// and their subtrees.
        /// </summary>
        List<FileRow> GetDescendantFiles(List<FileRow> descendantFiles = null)
        {
            if(descendantFiles == null)
            {
                descendantFiles = new List<FileRow>();
            }
            descendantFiles.AddRange(ChildFiles);
            foreach(var childDirectory in ChildDirectories)
            {
                childDirectory.GetDescendantFiles(descendantFiles);
            }
            return descendantFiles;
        }
        public Boolean IsDescendantOf(DirectoryRow ancestorDirectory)
        {
            // Strict test: a directory is not its own descendant.
            return ancestorDirectory.DescendantDirectories.Contains(this);
        }
        /// <summary>
        /// Builds the path upward from this row, stopping at the given ancestor. If A holds B and B
        /// holds C, C.GetRelativePathFrom(A) gives "B\C". The path from a directory to itself is
        /// empty, and any non-ancestor throws.
        /// </summary>
        public String GetRelativePathFrom(DirectoryRow directory)
        {
            var path = String.Empty;
            if (this == directory)
            {
                return String.Empty;
            }
            else if (IsDescendantOf(directory))
            {
                path = DirectoryName;
                for (var d = ParentDirectory; d != directory; d = d.ParentDirectory)
                {
                    path = System.IO.Path.Combine(d.DirectoryName, path);
                }
            }
            else
            {
                throw new NotSupportedException("Relative paths can only be retrieved from an ancestor directory.");
            }
            return path;
        }
        String GetFormattedPath()
        {
            try
            {
                return GetFormattedPath(this);
            }
            catch(Exception e)
            {
                Log.WriteException("Unable to retrieve directory. Directory: {0}", Id);
                Log.WriteException(e);
                return null;
            }
        }
        /// <summary>
        /// Recurses up the parent chain until it reaches a direct child of TARGETDIR whose name is
        /// ".", which yields "[Id]". Reaching TARGETDIR itself, a named child of TARGETDIR or a
        /// missing parent throws.
        /// </summary>
        static String GetFormattedPath(DirectoryRow directoryRow)
        {
            if (directoryRow == null) { throw new NotSupportedException("Retrieving absolute paths for top-level directories not rooted in a known Windows directory is not supported."); }
            if (directoryRow.Directory_Parent == "TARGETDIR")
            {
                if (directoryRow.DirectoryName == ".")
                {
                    return String.Format("[{0}]", directoryRow.Id);
                }
                else
                {
                    throw new NotSupportedException("Retrieving absolute paths for top-level directories not rooted in a known Windows directory is not supported.");
                }
            }
            if (directoryRow.Id == "TARGETDIR")
            {
                throw new NotSupportedException("Retrieving absolute paths for top-level directories not rooted in a known Windows directory is not supported.");
            }
            // For App under ProgramFilesFolder, whose DefaultDir is ".", this gives
            // "[ProgramFilesFolder]\App".
            return Path.Combine(GetFormattedPath(directoryRow.ParentDirectory), directoryRow.DirectoryName);
        }
    }
}
