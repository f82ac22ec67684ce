/*
 * Defines concrete table classes for the Component, Directory, Driver, File and Media tables. Each
 * one names its table through MsiDatabaseTableAttribute and exposes public GetTable overloads that
 * forward to the cached loading in MsiDatabaseTable. ComponentTable filters rows after loading.
 * DirectoryTable builds lazy views over its rows, including a tree of directories reached through
 * each row's ChildDirectories.
 */
namespace Intel.Deployment.WindowsInstaller
{
  using Microsoft.Deployment.WindowsInstaller;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  [MsiDatabaseTable( "Component" )]
  public class ComponentTable : MsiDatabaseTable<ComponentRow>
  {
    public static ComponentTable GetTable( Session session )
    {
      // The Session and Database overloads build a new query context, and reuse of a cached table
      // depends on that context's availability and installer handle.
      return GetTable<ComponentTable>( session );
    }
    public static ComponentTable GetTable( Database database )
    {
      return GetTable<ComponentTable>( database );
    }
    public static ComponentTable GetTable( MsiDatabaseQueryContext context )
    {
      return GetTable<ComponentTable>( context );
    }

    protected override void OnRowEnumerationComplete()
    {
      // Runs before the base method raises RowEnumerationComplete, so subscribers never see rows
      // with an empty ComponentId.
      this.Rows.RemoveAll( row => row.ComponentId == Guid.Empty );
      base.OnRowEnumerationComplete();
    }
  }

  [MsiDatabaseTable( "Directory" )]
  public class DirectoryTable : MsiDatabaseTable<DirectoryRow>
  {
    private DirectoryRow _RootDirectory;
    private List<DirectoryRow> _WellKnownDirectories;
    private RecursiveCollection<DirectoryRow> _DirectoryTree;

    /* Properties *************************************************************/

    public DirectoryRow RootDirectory
    {
      // A null result is not cached, so when no root row exists the search repeats on every
      // access.
      get { return _RootDirectory != null ? _RootDirectory : ( _RootDirectory = GetRootDirectory() ); }
    }

    public List<DirectoryRow> WellKnownDirectories
    {
      get { return _WellKnownDirectories != null ? _WellKnownDirectories : ( _WellKnownDirectories = GetWellKnownDirectories() ); }
    }

    public RecursiveCollection<DirectoryRow> DirectoryTree
    {
      get { return _DirectoryTree != null ? _DirectoryTree : ( _DirectoryTree = GetDirectoryTree() ); }
    }

    /* Static Methods *********************************************************/

    public static DirectoryTable GetTable( Session session )
    {
      return GetTable<DirectoryTable>( session );
    }
    public static DirectoryTable GetTable( Database database )
    {
      return GetTable<DirectoryTable>( database );
    }
    public static DirectoryTable GetTable( MsiDatabaseQueryContext context )
    {
      return GetTable<DirectoryTable>( context );
    }

    /* Methods ****************************************************************/

    private DirectoryRow GetRootDirectory()
    {
      // The root is the TARGETDIR row whose DefaultDir is SourceDir. If there are several, Find
      // returns the first one.
      return Rows.Find( row => ( row.Id == "TARGETDIR" && row.DefaultDir == "SourceDir" ) );
    }

    private List<DirectoryRow> GetWellKnownDirectories()
    {
      // Rows whose DefaultDir is "." are collected in table order.
      return Rows.Where( row => row.DefaultDir == "." ).ToList();
    }

    private RecursiveCollection<DirectoryRow> GetDirectoryTree()
    {
      RecursiveCollection<DirectoryRow> rootBranch;

      // The TARGETDIR root, if present, heads the whole tree. Failing that, a top branch with no
      // value holds one subtree per well-known directory. Otherwise the tree is empty.
      if( RootDirectory != null )
      {
        rootBranch = new RecursiveCollection<DirectoryRow>( RootDirectory );
        PopulateDirectoryTreeDescendants( rootBranch );
      }
      else if( ( WellKnownDirectories != null ) && ( WellKnownDirectories.Count > 0 ) )
      {
        rootBranch = new RecursiveCollection<DirectoryRow>();
        foreach( var wellKnownDirectory in WellKnownDirectories )
        {
          rootBranch.Add( wellKnownDirectory );
          // Last() reaches the branch that Add just created, so its descendants are filled in
          // before the next well-known directory is added.
          PopulateDirectoryTreeDescendants( rootBranch.Last() );
        }
      }
      else
        rootBranch = new RecursiveCollection<DirectoryRow>();

      return rootBranch;
    }

    private void PopulateDirectoryTreeDescendants( RecursiveCollection<DirectoryRow> directoryTreeBranch )
    {
      var branchRootDirectory = directoryTreeBranch.Value;
      // This depth-first recursion keeps no visited set, so it relies on ChildDirectories forming
      // a tree without cycles.
      foreach( var childDirectory in branchRootDirectory.ChildDirectories )
      {
        directoryTreeBranch.Add( childDirectory );
        PopulateDirectoryTreeDescendants( directoryTreeBranch.Last() );
      }
    }

    public void GetChildren()
    {
    }
  }

  [MsiDatabaseTable( "Driver" )]
  public class DriverTable : MsiDatabaseTable<DriverRow>
  {
    /// <summary>
    /// The Driver, File and Media tables add nothing beyond their GetTable overloads and rely on
    /// the base loading.
    /// </summary>
    public static DriverTable GetTable( Session session )
    {
      return GetTable<DriverTable>( session );
    }
    public static DriverTable GetTable( Database database )
    {
      return GetTable<DriverTable>( database );
    }
    public static DriverTable GetTable( MsiDatabaseQueryContext context )
    {
      return GetTable<DriverTable>( context );
    }
  }

  [MsiDatabaseTable( "File" )]
  public class FileTable : MsiDatabaseTable<FileRow>
  {
    public static FileTable GetTable( Session session )
    {
      return GetTable<FileTable>( session );
    }
    public static FileTable GetTable( Database database )
    {
      return GetTable<FileTable>( database );
    }
    public static FileTable GetTable( MsiDatabaseQueryContext context )
    {
      return GetTable<FileTable>( context );
    }
  }

  [MsiDatabaseTable( "Media" )]
  public class MediaTable : MsiDatabaseTable<MediaRow>
  {
    public static MediaTable GetTable( Session session )
    {
      return GetTable<MediaTable>( session );
    }
    public static MediaTable GetTable( Database database )
    {
      return GetTable<MediaTable>( database );
    }
    public static MediaTable GetTable( MsiDatabaseQueryContext context )
    {
      return GetTable<MediaTable>( context );
    }
  }
}
