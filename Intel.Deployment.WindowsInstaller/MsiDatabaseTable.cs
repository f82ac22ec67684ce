/*
 * Loads one MSI database table into an in-memory list of typed rows, either by querying the
 * Database behind a query context or by parsing rows out of that context's custom action data.
 * Concrete subclasses call the static GetTable methods, which build a table, run Initialize on it
 * and cache it per row type, so a later request with the same table name and installer handle
 * returns the same instance. Loading raises begin, per-row and complete events through virtual On*
 * methods, which subclasses override to post-process rows. Row identity comes from
 * MsiDatabaseRowAttribute on TRow, resolved against the loaded column names.
 */
namespace Intel.Deployment.WindowsInstaller
{
  using Microsoft.Deployment.WindowsInstaller;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public class MsiDatabaseTable<TRow> : System.Collections.ObjectModel.ListContainer<TRow>, IDisposable where TRow : MsiDatabaseRow<TRow>, new()
  {
    /* Fields *****************************************************************/

    protected static List<MsiDatabaseTable<TRow>> _SingletonTables;

    private string _Name;
    private TableInfo _TableInfo;
    private List<string> _IdColumns;
    private string _CustomActionDataKeyIndicator;
    private bool disposedValue = false;

    /* Constructor ************************************************************/

    protected MsiDatabaseTable()
    {
      this.Rows = new List<TRow>();
      this.Columns = new List<string>();
      // The handler captures this table, so the table stays reachable until the process exits, and
      // its rows are disposed then.
      AppDomain.CurrentDomain.ProcessExit += ( sender, args ) =>
      {
        this.Dispose();
      };
    }
    ~MsiDatabaseTable()
    {
      Dispose( false );
    }

    /* Properties *************************************************************/

    public MsiDatabaseQueryContext Context { get; private set; }

    /// <summary>
    /// The backing field is static in a generic class, so each TRow gets its own cache, and tables
    /// of different row types never share a list.
    /// </summary>
    private static List<MsiDatabaseTable<TRow>> SingletonTables
    {
      get { return _SingletonTables != null ? _SingletonTables : ( _SingletonTables = new List<MsiDatabaseTable<TRow>>() ); }
    }

    public string Name
    {
      // Computed once and then cached. If it is read before Context is set, the name is derived
      // without the database's casing correction and kept that way.
      get { return _Name != null ? _Name : ( _Name = GetTableName( this.GetType(), Context?.Database ) ); }
    }

    public TableInfo TableInfo
    {
      // A table missing from the database leaves the field null, so the lookup is retried on every
      // access.
      get { return _TableInfo != null ? _TableInfo : ( _TableInfo = Context?.Database?.Tables?[Name] ); }
    }

    public virtual List<String> Columns { get; protected set; }

    public virtual List<String> IdColumns
    {
      // Cached on first access, so it reflects Columns as they were at that moment. GetIdColumns
      // throws if a declared identifier column is absent, and that includes the case where Columns
      // is still empty.
      get { return _IdColumns != null ? _IdColumns : ( _IdColumns = GetIdColumns() ); }
    }

    public virtual List<TRow> Rows { get; protected set; }

    protected override IList<TRow> ListItems
    {
      get { return this.Rows; }
      // Any list that is not a List<TRow> is stored as null.
      set { this.Rows = value as List<TRow>; }
    }

    private string CustomActionDataKeyIndicator
    {
      // For row type ComponentRow this gives "ComponentRow_". Only custom action data entries
      // whose keys start with it are parsed as rows of this table.
      get { return _CustomActionDataKeyIndicator != null ? _CustomActionDataKeyIndicator : ( _CustomActionDataKeyIndicator = typeof( TRow ).Name + "_" ); }
    }

    /* Indexers ***************************************************************/

    /// <summary>Gets or sets the row with the specified identifier.</summary>
    /// <param name="id">The first identifier of the row.</param>
    /// <returns>The row with the specified identifiers.</returns>
    public TRow this[string id]
    {
      get { return this[new[] { id }]; }
      set { this[new[] { id }] = value; }
    }

    /// <summary>Gets or sets the row with the specified identifiers.</summary>
    /// <param name="ids">The identifiers of the row.</param>
    /// <returns>The row with the specified identifiers.</returns>
    public TRow this[params string[] ids]
    {
      get
      {
        // Returns the first row for which MatchesIds is true, or null when no row matches.
        return Rows.FirstOrDefault( row => row.MatchesIds( ids ) );
      }
      set
      {
        // Replaces the first matching row in place, keeping its position, or appends the value
        // when no row matches.
        var rowIndex = Rows.FindIndex( row => row.MatchesIds( ids ) );
        if( rowIndex == -1 )
          Rows.Add( value );
        else
          Rows[rowIndex] = value;
      }
    }

    /* Static Methods *********************************************************/

    protected static TTable GetTable<TTable>( Session session ) where TTable : MsiDatabaseTable<TRow>, new()
    {
      return GetTable<TTable>( new MsiDatabaseQueryContext( session ) );
    }
    protected static TTable GetTable<TTable>( Database database ) where TTable : MsiDatabaseTable<TRow>, new()
    {
      return GetTable<TTable>( new MsiDatabaseQueryContext( database ) );
    }
    protected static TTable GetTable<TTable>( MsiDatabaseQueryContext context ) where TTable : MsiDatabaseTable<TRow>, new()
    {
      // The name is resolved against context.Database so that it takes the database's casing;
      // GetSingletonTable compares it with each cached table's Name.
      var tableName = GetTableName( typeof( TTable ), context.Database );
      // A cached table is reused only when both contexts are available and share an installer
      // handle. Otherwise a new table is built, and cached only when its context is available.
      var existingSingleton = GetSingletonTable( tableName, context ) as TTable;
      if( existingSingleton == null )
      {
        existingSingleton = new TTable();
        // Initialize runs before the table is cached, because GetSingletonTable later reads the
        // cached table's Context and Name.
        existingSingleton.Initialize( context );
        if( context.IsAvailable )
          SingletonTables.Add( existingSingleton );
      }
      return existingSingleton;
    }

    private static MsiDatabaseTable<TRow> GetSingletonTable( string tableName, MsiDatabaseQueryContext context )
    {
      // An unavailable context never finds a cached table.
      if( context.IsAvailable )
        foreach( var table in SingletonTables )
          if( tableName.Equals( table.Name ) && table.Context.IsAvailable && ( context.InstallerHandle ).Equals( table.Context.InstallerHandle ) )
            return table;
      return null;
    }

    /* Methods ****************************************************************/

    private void Initialize( MsiDatabaseQueryContext context )
    {
      this.Context = context;
      this.Rows.Clear();
      this.Columns.Clear();
      // Database takes precedence over custom action data. With neither, the table stays empty.
      if( context.Database != null )
        this.InitializeFromDatabase();
      else if( context.CustomActionData != null )
        this.InitializeFromCustomActionData();
    }

    public event EventHandler RowEnumerationBegin;
    public event EventHandler RowEnumerationComplete;
    public event EventHandler EnumeratingRow;
    public event EventHandler EnumeratedRow;
    private void InitializeFromDatabase()
    {
      // When the database has no such table, nothing is loaded and no enumeration events fire.
      if( this.TableInfo != null )
      {
        // Blank column names are skipped, so Columns can be shorter than the table's own column
        // list.
        this.Columns.AddRange( this.TableInfo.Columns.Select( ( column ) => column.Name ).Where( ( colName ) => !System._String.IsBlank( colName ) ) );
        this.OnRowEnumerationBegin();
        // The backticks quote the table name inside the SQL query.
        using( var query = this.Context.Database.OpenView( "select * from `{0}`", this.Name ) )
        {
          query.Execute();
          try
          {
            int i = 0;
            foreach( Record record in query )
            {
              if( record != null )
              {
                try
                {
                  // EnumeratingRow fires before the row is built. If FromRecord throws, the record
                  // is still closed in finally, EnumeratedRow is skipped and the exception leaves
                  // the loop.
                  this.OnEnumeratingRow();
                  this.Rows.Add( MsiDatabaseRow<TRow>.FromRecord( record, this, this.Context ) );
                }
                finally
                {
                  if( !record.IsClosed )
                    record.Close();
                }
                this.OnEnumeratedRow();
              }
              else
                System.Log.WriteException( "{0} table record {1} is null.", this.Name, i );
              i++;
            }
          }
          catch
          {
            throw;
          }
          finally
          {
            query.Close();
          }
        }
        // Reached only when the whole view was read without an exception, after the view has been
        // closed.
        this.OnRowEnumerationComplete();
      }
    }

    public event EventHandler RowParseBegin;
    public event EventHandler RowParseComplete;
    public event EventHandler ParsingRow;
    public event EventHandler ParsedRow;
    private void InitializeFromCustomActionData()
    {
      this.OnRowParseBegin();
      foreach( var customActionData in this.Context.CustomActionData )
        if( customActionData.Key.StartsWith( this.CustomActionDataKeyIndicator ) )
        {
          this.OnParsingRow();
          TRow newRow;
          // A null result from FromCustomActionData is dropped, but ParsedRow is still raised for
          // that entry.
          if( null != ( newRow = MsiDatabaseRow<TRow>.FromCustomActionData( customActionData.Value, this, this.Context ) ) )
            this.Rows.Add( newRow );
          this.OnParsedRow();
        }
      this.OnRowParseComplete();
    }

    /// <summary>
    /// Subclasses override these hooks. Calling the base method keeps the public event firing, as
    /// ComponentTable does after it removes rows.
    /// </summary>
    protected virtual void OnRowEnumerationBegin()
    {
      RowEnumerationBegin?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnRowEnumerationComplete()
    {
      RowEnumerationComplete?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnEnumeratingRow()
    {
      EnumeratingRow?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnEnumeratedRow()
    {
      EnumeratedRow?.Invoke( this, EventArgs.Empty );
    }

    protected virtual void OnRowParseBegin()
    {
      RowParseBegin?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnRowParseComplete()
    {
      RowParseComplete?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnParsingRow()
    {
      ParsingRow?.Invoke( this, EventArgs.Empty );
    }
    protected virtual void OnParsedRow()
    {
      ParsedRow?.Invoke( this, EventArgs.Empty );
    }

    private static string GetTableName( Type tableType, Database database )
    {
      string tableName = null;
      var tableSuffix = "Table";
      // A non-blank TableName from the attribute wins. Otherwise a trailing "Table" is cut from
      // the type name, so FileTable gives File.
      if( ( tableType.GetCustomAttributes( typeof( MsiDatabaseTableAttribute ), false ).FirstOrDefault() is MsiDatabaseTableAttribute tableAttribute ) && !System._String.IsBlank( tableAttribute.TableName ) )
        tableName = tableAttribute.TableName;
      else
      {
        var tableTypeName = tableType.Name;
        if( tableTypeName.EndsWith( tableSuffix ) )
          tableName = tableTypeName.Substring( 0, tableTypeName.Length - tableSuffix.Length );
        else
          tableName = tableTypeName;
      }
      // With an open database, an exact name match is tried first and then a case-insensitive one,
      // adopting the database's spelling: "file" becomes "File". A name with no match is returned
      // as computed.
      if( ( database != null ) && !database.IsClosed )
      {
        var dbTableCaseAccurate = database.Tables[tableName] ?? database.Tables.FirstOrDefault( table => table.Name.Equals( tableName, StringComparison.InvariantCultureIgnoreCase ) );
        tableName = dbTableCaseAccurate != null ? dbTableCaseAccurate.Name : tableName;
      }
      return tableName;
    }

    private List<string> GetIdColumns()
    {
      // With no MsiDatabaseRowAttribute on TRow, the result is an empty list.
      var idColumnNames = GetRowAttribute( typeof( TRow ) )?.IdColumnNames?.ToList();
      var idColumns = new List<string>();
      if( idColumnNames != null )
      {
        for( int i = 0; i < idColumnNames.Count; i++ )
        {
          var idColumnName = idColumnNames[i];
          // An exact match is preferred over a case-insensitive one, and the stored name uses the
          // column's own spelling. The result keeps the order given in the attribute.
          var matchingColumnName = this.Columns.FirstOrDefault( columnName => string.Equals( idColumnName, columnName, StringComparison.InvariantCulture ) )
                                   ?? this.Columns.FirstOrDefault( columnName => string.Equals( idColumnName, columnName, StringComparison.InvariantCultureIgnoreCase ) );
          if( matchingColumnName != null )
            idColumns.Add( matchingColumnName );
          else
            throw new ArgumentOutOfRangeException( "IdColumnNames", idColumnNames[i], "The following identifier column could not be found in the msi table: " + idColumnNames[i] );
        }
      }
      return idColumns;
    }
    
    private static MsiDatabaseRowAttribute GetRowAttribute( Type rowType )
    {
      return rowType.GetCustomAttributes( typeof( MsiDatabaseRowAttribute ), false ).FirstOrDefault() as MsiDatabaseRowAttribute;
    }

    /* Disposal ***************************************************************/

    protected virtual void Dispose( bool disposing )
    {
      // A second call, whether from Dispose or the finalizer, does nothing.
      if( disposedValue )
        return;

      // On the finalizer path only the flag is set; rows that implement IDisposable are disposed
      // only on the explicit path.
      if( disposing )
        foreach( var item in this.Rows.OfType<IDisposable>() )
          item.Dispose();

      disposedValue = true;
    }

    public void Dispose()
    {
      Dispose( true );
      // Disposal is already done here, so the finalizer is skipped.
      GC.SuppressFinalize( this );
    }
  }
}
