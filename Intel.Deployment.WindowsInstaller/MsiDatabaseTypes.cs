/*
 * Defines two row types for MsiDatabaseTable. RegistryRow pairs a registry root and key path with
 * a value name and value, and can open, read, write and enumerate that location in the live
 * registry. ValidationRow holds column validation data identified by a table and column name pair.
 * RegistryRow's registry access opens a hive from Root and then the subkey Key, disposing each
 * handle after use. Writes happen only when the key already exists.
 */
namespace Intel.Deployment.WindowsInstaller
{
  using Microsoft.Deployment.WindowsInstaller;
  using Microsoft.Tools.WindowsInstallerXml;
  using Microsoft.Win32;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Runtime.Serialization;

  [MsiDatabaseRow( "Registry" )]
  [DataContract]
  public class RegistryRow : MsiDatabaseRow<RegistryRow>
  {
    [DataMember]
    [MsiDatabaseColumn]
    public RegistryRoot Root { get; set; }

    [DataMember]
    [MsiDatabaseColumn]
    public string Key { get; set; }

    [DataMember]
    [MsiDatabaseColumn]
    public string Name { get; set; }

    [DataMember]
    [MsiDatabaseColumn]
    public string Value { get; set; }

    /* Methods ****************************************************************/

    public RegistryKey OpenKey()
    {
      // Outside a session the key opens read-only. Within a session it is writable only when the
      // sequence derived from the execution context is Deferred or Rollback.
      var writable = false;
      if( Context.Session != null )
      {
        var executionContext = CustomActionProperties.GetSequence( CustomActionProperties.GetExecutionContext( Context.Session ) );
        writable = executionContext == ExecutionContext.Deferred || executionContext == ExecutionContext.Rollback;
      }
      return OpenKey( writable );
    }
    public RegistryKey OpenKey( bool writable )
    {
      // An unsupported Root or a missing subkey yields null. The hive handle is disposed after the
      // subkey has been opened.
      using( var hive = GetHive() )
        return hive != null ? hive.OpenSubKey( Key, writable ) : null;
    }

    private RegistryKey GetHive()
    {
      switch( Root )
      {
        case RegistryRoot.ClassesRoot:
          return Registry.ClassesRoot;
        case RegistryRoot.CurrentUser:
          return Registry.CurrentUser;
        case RegistryRoot.LocalMachine:
          return Registry.LocalMachine;
        case RegistryRoot.Users:
          return Registry.Users;
        default:
          return null;
      }
    }


    public object GetValue()
    {
      // Opened read-only. A missing key or value gives null, and a null Name reads the key's
      // default value.
      using( var key = OpenKey( false ) )
        return key != null ? key.GetValue( Name ) : null;
    }
    internal void SetValue( object value )
    {
      // Stores the value's string form. A null value stays null, and the three-argument overload
      // then writes nothing.
      SetValue( Name, value == null ? null : value.ToString(), RegistryValueKind.String );
    }
    internal void SetValue( object value, RegistryValueKind valueKind )
    {
      SetValue( Name, value, valueKind );
    }
    internal void SetValue( string name, object value, RegistryValueKind valueKind )
    {
      // A null value or a missing key makes this a no-op, because the key is only opened, never
      // created.
      if( value != null )
        using( var key = OpenKey( true ) )
        {
          if( key == null )
            return;
          key.SetValue( name, value, valueKind );
        }
    }

    public string[] EnumerateSubKeys()
    {
      return EnumerateSubKeys( false );
    }
    public string[] EnumerateSubKeys( bool recursive )
    {
      return EnumerateSubKeys( recursive, false );
    }
    public string[] EnumerateSubKeys( bool recursive, bool fullPath )
    {
      using( var hive = GetHive() )
      {
        if( hive == null )
          return new string[ 0 ];
        // A missing Key makes key null, which the helper turns into an empty array.
        using( var key = hive.OpenSubKey( Key ) )
        {
          var result = EnumerateSubKeys( key, recursive, null );
          // With fullPath, each result is prefixed by the hive name and Key. For example, Key
          // Software\A and subkey B\C under LocalMachine give HKEY_LOCAL_MACHINE\Software\A\B\C.
          return fullPath
            ? result.Select( subkey => string.Join( @"\", hive.ToString(), Key, subkey ) ).ToArray()
            : result;
        }
      }
    }

    private string[] EnumerateSubKeys( RegistryKey key, bool recursive, string baseKeyPath )
    {
      var keyPaths = new List<string>();
      if( key != null )
        foreach( var subkeyName in key.GetSubKeyNames() )
        {
          // Path.Combine joins the parts with a backslash, building paths relative to the starting
          // key. Each parent is listed before its descendants.
          var subkeyPath = Path.Combine( baseKeyPath ?? string.Empty, subkeyName );
          keyPaths.Add( subkeyPath );
          if( recursive )
            using( var subkey = key.OpenSubKey( subkeyName ) )
              keyPaths.AddRange( EnumerateSubKeys( subkey, recursive, subkeyPath ) );
        }
      return keyPaths.ToArray();
    }

    /* Static *****************************************************************/

    internal static RegistryRow FromRegistryPath( string path )
    {
      // Null, empty or blank paths return null rather than throwing.
      if( string.IsNullOrWhiteSpace( path ) )
        return null;
      // Splitting at the first backslash only keeps the rest of the path as Key, so
      // "hkey_local_machine\Software\X" gives LocalMachine and Software\X, while a bare root gives
      // an empty Key. Roots are compared in upper case after trimming. Any other root throws,
      // including short forms such as HKLM.
      var parts = path.Split( new[]{ '\\' }, 2 );
      RegistryRoot root;
      var rootString = parts[0].ToUpperInvariant().Trim();
      var key = parts.Length > 1 ? parts[1] : string.Empty;
      switch( rootString )
      {
        case "HKEY_CLASSES_ROOT":
          root = RegistryRoot.ClassesRoot;
          break;
        case "HKEY_CURRENT_USER":
          root = RegistryRoot.CurrentUser;
          break;
        case "HKEY_LOCAL_MACHINE":
          root = RegistryRoot.LocalMachine;
          break;
        case "HKEY_USERS":
          root = RegistryRoot.Users;
          break;
        default:
          throw new ArgumentException( "Registry keys from the " + rootString + " system key are not supported.", "path" );
      }
      return new RegistryRow { Root = root, Key = key };
    }
    internal RegistryRow CreateSubKeyRow( string key = null, string name = null, string value = null )
    {
      // Root is copied and the key is appended with Path.Combine, so Key Software\A with key B
      // gives Software\A\B. Name and Value come only from the arguments, never from this row.
      return new RegistryRow
      {
        Root = this.Root,
        Key = key == null ? this.Key : Path.Combine( this.Key, key ),
        Name = name,
        Value = value
      };
    }
  }

  /// <summary>
  /// The two identifier names match the column names given to TableId and ColumnId, and
  /// GetIdColumns resolves them against the loaded columns.
  /// </summary>
  [MsiDatabaseRow( "Table", "Column" )]
  public class ValidationRow : MsiDatabaseRow<ValidationRow>
  {
    /* Properties *************************************************************/

    [MsiDatabaseColumn( "Table" )]
    public string TableId { get; set; }

    [MsiDatabaseColumn( "Column" )]
    public string ColumnId { get; set; }

    [MsiDatabaseColumn]
    public string Nullable { get; set; }

    [MsiDatabaseColumn]
    public int? MinValue { get; set; }

    [MsiDatabaseColumn]
    public int? MaxValue { get; set; }

    [MsiDatabaseColumn]
    public string KeyTable { get; set; }

    [MsiDatabaseColumn]
    public int? KeyColumn { get; set; }

    [MsiDatabaseColumn]
    public ColumnCategory Category { get; set; }

    [MsiDatabaseColumn]
    public string Set { get; set; }

    [MsiDatabaseColumn]
    public string Description { get; set; }
  }
}
