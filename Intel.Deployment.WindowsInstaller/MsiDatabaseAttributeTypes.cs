/*
 * Declares two class-level attributes that MsiDatabaseTable reads through reflection.
 * MsiDatabaseTableAttribute names the database table that a table class maps to, and
 * MsiDatabaseRowAttribute lists the identifier columns of a row class. Both are single-use and not
 * inherited, so a subclass must declare its own.
 */
namespace Intel.Deployment.WindowsInstaller
{
  using System;
  using System.Collections.ObjectModel;

  [AttributeUsage( AttributeTargets.Class, Inherited = false, AllowMultiple = false )]
  sealed class MsiDatabaseTableAttribute : Attribute
  {
    readonly string _TableName;
    readonly bool _ValidateRecordValues;

    /* Constructor ************************************************************/

    public MsiDatabaseTableAttribute() { }
    public MsiDatabaseTableAttribute( string tableName )
    {
      this._TableName = tableName;
      // Only this constructor turns validation on by default; the parameterless one leaves
      // ValidateRecordValues false and TableName null.
      this._ValidateRecordValues = true;
    }
    public MsiDatabaseTableAttribute( bool validateRecordValues )
    {
      this._ValidateRecordValues = validateRecordValues;
    }
    public MsiDatabaseTableAttribute( string tableName, bool validateRecordValues )
    {
      this._TableName = tableName;
      this._ValidateRecordValues = validateRecordValues;
    }

    /* Properties *************************************************************/

    public string TableName
    {
      get { return _TableName; }
    }

    public bool ValidateRecordValues
    {
      get { return _ValidateRecordValues; }
    }
  }

  [AttributeUsage( AttributeTargets.Class, Inherited = false, AllowMultiple = false )]
  sealed class MsiDatabaseRowAttribute : Attribute
  {
    readonly ReadOnlyCollection<string> _IdColumnNames;

    public MsiDatabaseRowAttribute( params string[] idColumnNames )
    {
      // A null array, such as one passed explicitly as null, becomes an empty list, so
      // IdColumnNames is never null.
      this._IdColumnNames = new ReadOnlyCollection<string>( idColumnNames ?? new string[0] );
    }

    public ReadOnlyCollection<string> IdColumnNames
    {
      get { return _IdColumnNames; }
    }
  }
}
