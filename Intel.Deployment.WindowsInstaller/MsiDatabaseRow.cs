/*
 * Base for typed rows of an installer database table. FromRecord creates a row, copies each
 * column's raw value, then uses reflection to match columns to fields or properties, converting
 * and validating each value before setting it, and finally records the identifier column values
 * that equality and hashing rely on. A row can also be written to JSON as a custom action data
 * entry keyed by type name and Id, and read back with Context and Table reattached. Events fire
 * around the assignment steps so derived rows can react.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Intel.Deployment.WindowsInstaller
{
    [DataContract]
    public abstract class MsiDatabaseRow<TRow> : IEquatable<MsiDatabaseRow<TRow>>
        where TRow : MsiDatabaseRow<TRow>, new()
    {
        protected const string NullColumnValueErrorMessage = "The msi database row contains a null value.";
        protected const string EmptyColumnValueErrorMessage = "The msi database row contains an empty value.";
        protected const string InvalidColumnNameErrorMessage = "The msi database row's column name is empty.";
        protected const string InvalidColumnValueErrorMessage = "The msi database row contains an invalid value: '{0}'";
        protected const string InvalidColumnTypeErrorMessage = "The msi database row's column type is incorrect: '{0}'";

        /// <summary>
        /// Filled by AssignIdentifiers from the table's id columns and serialized, so it survives
        /// the custom action data round trip; Equals, MatchesIds and GetHashCode read only this
        /// state.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> IdValues { get; private set; } = new Dictionary<string, string>();

        private ComponentRow _Component;

        public MsiDatabaseQueryContext Context { get; private set; }
        public MsiDatabaseTable<TRow> Table { get; private set; }
        /// <summary>
        /// Value of the first entry IdValues enumerates; null when IdValues is empty.
        /// </summary>
        public string Id => IdValues.FirstOrDefault().Value;
        /// <summary>
        /// Holds one entry per table column: the raw record value when it implements IConvertible,
        /// otherwise null. AssignIdentifiers reads identifier values from here, not from the
        /// converted members.
        /// </summary>
        public Dictionary<string, object> RecordValues { get; set; }
        [DataMember]
        [MsiDatabaseColumn("Component_")]
        protected string Component_ { get; set; }

        /// <summary>
        /// Resolved through the component table of this row's Context and cached; while Component_
        /// is blank it returns null without caching, so it is evaluated again on each access.
        /// </summary>
        public ComponentRow Component => _Component ?? (!_String.IsBlank(Component_) ? _Component = ComponentTable.GetTable(Context)[Component_] : null);

        public static TRow FromRecord(Microsoft.Deployment.WindowsInstaller.Record record, MsiDatabaseTable<TRow> table, MsiDatabaseQueryContext context)
        {
            MsiProperties.CheckAvailability(record, nameof(record));
            context.CheckAvailability();

            TRow row = new TRow()
            {
                Context = context,
                Table = table
            };

            // RetainRecordValues must run first, because AssignRecordValues ends in
            // AssignIdentifiers, which reads RecordValues.
            row.RetainRecordValues(record);
            row.AssignRecordValues(record);

            return row;
        }


        private void RetainRecordValues(Microsoft.Deployment.WindowsInstaller.Record record)
        {
            RecordValues = new Dictionary<string, object>(Table.Columns.Count);
            for (int i = 0; i < Table.Columns.Count; i++)
            {
                var columnName = Table.Columns[i];
                if(record[columnName] is IConvertible)
                {
                    RecordValues.Add(columnName, record[columnName]);
                }
                else
                {
                    RecordValues.Add(columnName, null);
                }
            }
        }


        /// <summary>
        /// For each table column that has matched members, converts the record value to each
        /// member's type, runs the attribute's validation delegate on the converted value and sets
        /// the member. A null value on a required column already throws inside the conversion, so
        /// in practice a null record value leaves the member at its default.
        /// </summary>
        protected virtual void AssignRecordValues(Microsoft.Deployment.WindowsInstaller.Record record)
        {
            var memberInfos = GetValidColumnMemberInfo();
            OnAssignValuesBegin();
            foreach (var columnName in Table.Columns)
            {
                // GetValidColumnMemberInfo creates a key for every entry in Table.Columns, so this
                // lookup never misses.
                if (memberInfos[columnName].Any())
                {
                    var recordValue = record[columnName];
                    var columnInfo = Table.TableInfo.Columns[columnName];
                    foreach(var member in memberInfos[columnName])
                    {
                        Type datatype;
                        if(null == (datatype = GetMemberDataType(member.MemberInfo)))
                        {
                            continue; // unsupported member info
                        }
                        var value = ConvertRecordValueToMemberType(recordValue, columnInfo, datatype);

                        var validationMethod = member.Attribute?.ValidationMethod;

                        // Validation sees the converted value, null included for an empty optional
                        // column, and one failure aborts the whole row.
                        if(validationMethod != null && !validationMethod(value))
                        {
                            throw new Exception($"Msi database record value failed validation. Table: '{Table.Name}' Column: '{columnName}' Value: '{recordValue}'");
                        }

                        if(recordValue != null || columnInfo.IsRequired)
                        {
                            OnAssigningValue();
                            SetMemberValue(member.MemberInfo, value);
                            OnAssignedValue();
                        }
                    }
                }
            }
            // Identifiers are set only after every member, so AssignValuesComplete handlers
            // already see Id populated.
            AssignIdentifiers();
            OnAssignValuesComplete();
        }

        /// <summary>
        /// Rebuilds IdValues in Table.IdColumns order; the positional MatchesIds overload depends
        /// on that order. A table without identifier columns throws, so any row built here has at
        /// least one identifier.
        /// </summary>
        protected virtual void AssignIdentifiers()
        {
            IdValues = new Dictionary<string, string>();
            foreach(var idColumnName in Table.IdColumns)
            {
                // Uses ToString of the raw value, so an integer key of 5 is stored as "5".
                IdValues[idColumnName] = RecordValues[idColumnName].ToString();
            }
            if(!IdValues.Any())
            {
                throw new IndexOutOfRangeException("Tables with zero (0) identifier columns are not supported.");
            }
        }


        /// <summary>
        /// Other member kinds return null, and the caller skips them.
        /// </summary>
        private Type GetMemberDataType(MemberInfo info)
        {
            if(info is PropertyInfo)
            {
                return (info as PropertyInfo).PropertyType;
            }
            else if(info is FieldInfo)
            {
                return (info as FieldInfo).FieldType;
            }
            return null;
        }

        /// <summary>
        /// Tries conversions in a fixed order: null handling, stream, enum, direct assignability,
        /// IConvertible change, Guid text, then a static Parse(string) on the member type; anything
        /// left throws NotSupportedException. Every failure is logged with the value, column and
        /// member type, then rethrown.
        /// </summary>
        private object ConvertRecordValueToMemberType(object recordValue, Microsoft.Deployment.WindowsInstaller.ColumnInfo columnInfo, Type memberDatatype)
        {
            Type columnDatatype = columnInfo.Type;

            if(recordValue == null)
            {
                if(columnInfo.IsRequired)
                {
                    throw new Exception("Cannot have a null value for required table column " + columnInfo.Name);
                }
                else
                {
                    return null;
                }
            }

            try
            {
                if (columnDatatype == typeof(Stream))
                {
                    if(memberDatatype.IsAssignableFrom(typeof(Stream)))
                    {
                        return recordValue as Stream;
                    }
                    throw new InvalidCastException("Cannot convert Stream to " + memberDatatype.Name);
                }
                // String columns are parsed by enum name, a blank one giving the enum's default;
                // integer columns are mapped by numeric value.
                if (memberDatatype.IsEnum)
                {
                    if(columnDatatype == typeof(string))
                    {
                        return _String.IsBlank(recordValue as string) ? Activator.CreateInstance(memberDatatype) : Enum.Parse(memberDatatype, recordValue as string);
                    }
                    // Enum.ToObject does not check the value, so integer 7 becomes an enum value
                    // of 7 even when no named member has it.
                    return Enum.ToObject(memberDatatype, recordValue);
                }
                // Covers a member of the same type or a base type, such as a string column into a
                // string or object member; the value is returned unchanged.
                if (memberDatatype.IsAssignableFrom(columnDatatype))
                {
                    return recordValue;
                }
                // Nullable members convert to their underlying type: an integer column holding 3
                // into an int? member goes through Convert.ChangeType to int 3, which is then
                // boxed into the nullable.
                var convertibleDatatype = Nullable.GetUnderlyingType(memberDatatype) ?? memberDatatype;
                if(typeof(IConvertible).IsAssignableFrom(columnDatatype) && typeof(IConvertible).IsAssignableFrom(convertibleDatatype))
                {
                    return Convert.ChangeType(recordValue, convertibleDatatype);
                }
                // Reached because Guid is not IConvertible. Braces are trimmed, so "{...}" and
                // bare forms both parse; the text "Temporary Id" and any unparsable text give
                // Guid.Empty, and a parse failure is only logged.
                if(recordValue is string && memberDatatype == typeof(Guid))
                {
                    if (recordValue as string != "Temporary Id")
                    {
                        try
                        {
                            return new Guid((recordValue as string).Trim('{','}'));
                        }
                        catch(Exception e)
                        {
                            Log.WriteException(e);
                        }
                    }
                    return Guid.Empty;
                }
                // Last resort for text, for example a System.Version member filled through
                // Version.Parse.
                if(recordValue is string && TryParseType(memberDatatype, recordValue as string, out var parseResult))
                {
                    return parseResult;
                }

                throw new NotSupportedException("Cannot convert between unknown types.");
            }
            catch(Exception e)
            {
                Log.WriteException("Record value: " +   (recordValue != null ? recordValue.ToString() : null));
                Log.WriteException("Table column: " +   columnInfo.Name);
                Log.WriteException("Member datatype: " + memberDatatype.Name);

                Log.WriteException("An error occurred while converting the database record to its class member type. Details above.", e);

                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Only public static Parse methods declared on the type itself with exactly one string
        /// parameter qualify. It returns true whenever such a method exists, even if that method
        /// returns null; an exception from Parse reaches the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static bool TryParseType(Type type, string parsableString, out object parsedValue)
        {
            // make sure to check for overloads with only one method parameter of System.String
            var parseMethod = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(method => method.Name == "Parse" && method.DeclaringType == type).Where(method =>
            {
                var methodParams = method.GetParameters();
                return methodParams.Length == 1 && methodParams[0].ParameterType == typeof(string);
            }).FirstOrDefault();
            parsedValue = parseMethod?.Invoke(null, new object[] { parsableString });
            return parseMethod != default(MethodInfo);
        }

        private void SetMemberValue(MemberInfo info, object value)
        {
            if (info is PropertyInfo)
            {
                (info as PropertyInfo).SetValue(this, value);
            }
            else if (info is FieldInfo)
            {
                (info as FieldInfo).SetValue(this, value);
            }
        }

        /// <summary>
        /// Matches columns to members in priority passes, and each member is consumed once. The
        /// first pass takes every member whose attribute names the column exactly. Next come
        /// attributed members with no column name whose member name matches exactly, then the same
        /// with case ignored (properties before fields). Unattributed members follow, first by
        /// exact name, then with case ignored (properties before fields). Later passes only fill
        /// columns still empty. In FileRow, the FileName column is claimed by RawFileName in the
        /// first pass, so the read-only FileName property is never set.
        /// </summary>
        private Dictionary<string, List<ColumnMemberInfo>> GetValidColumnMemberInfo()
        {
            var eligibleColumnMembers = GetAllColumnMemberInfo();

            // One list per column, so a column with no member still has an empty entry.
            var columnMemberInfoDictionary = Table.Columns.ToDictionary(col => col, col => new List<ColumnMemberInfo>());

            // have to get the overrides that use a column name other than the member name first

            foreach (var columnName in Table.Columns)
            {
                for (int k = 0; k < eligibleColumnMembers.Count; k++)
                {
                    var colMember = eligibleColumnMembers[k];
                    if (columnName.Equals(colMember.Attribute?.ColumnName, StringComparison.InvariantCulture))
                    {
                        columnMemberInfoDictionary[columnName].Add(colMember);
                        // Stepping k back keeps the element that shifts into slot k from being
                        // skipped.
                        eligibleColumnMembers.RemoveAt(k--);
                    }
                }
            }

            foreach (var columnName in Table.Columns)
            {
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var propIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember => eligibleColumnMember.Attribute != null && eligibleColumnMember.Attribute.ColumnName == null && columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCulture));
                    if (propIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[propIndex]);
                        eligibleColumnMembers.RemoveAt(propIndex);
                    }
                }
            }

            // now get all the declared column properties

            foreach (var columnName in Table.Columns)
            {
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var propIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember => eligibleColumnMember.MemberInfo.MemberType == MemberTypes.Property && eligibleColumnMember.Attribute != null && eligibleColumnMember.Attribute.ColumnName == null && columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (propIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[propIndex]);
                        eligibleColumnMembers.RemoveAt(propIndex);
                    }
                }
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var fieldIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember => eligibleColumnMember.MemberInfo.MemberType == MemberTypes.Field && eligibleColumnMember.Attribute != null && eligibleColumnMember.Attribute.ColumnName == null && columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (fieldIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[fieldIndex]);
                        eligibleColumnMembers.RemoveAt(fieldIndex);
                    }
                }
            }

            // now get all the column undeclared column properties

            foreach (var columnName in Table.Columns)
            {
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var propIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember => eligibleColumnMember.Attribute == null && columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCulture));
                    if (propIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[propIndex]);
                        eligibleColumnMembers.RemoveAt(propIndex);
                    }
                }
            }

            foreach (var columnName in Table.Columns)
            {
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var propIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember =>
                        eligibleColumnMember.MemberInfo.MemberType == MemberTypes.Property &&
                        eligibleColumnMember.Attribute == null &&
                        columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (propIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[propIndex]);
                        eligibleColumnMembers.RemoveAt(propIndex);
                    }
                }
                if (!columnMemberInfoDictionary[columnName].Any())
                {
                    var fieldIndex = eligibleColumnMembers.FindIndex(eligibleColumnMember =>
                        eligibleColumnMember.MemberInfo.MemberType == MemberTypes.Field &&
                        eligibleColumnMember.Attribute == null &&
                        columnName.Equals(eligibleColumnMember.MemberInfo.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (fieldIndex != -1)
                    {
                        columnMemberInfoDictionary[columnName].Add(eligibleColumnMembers[fieldIndex]);
                        eligibleColumnMembers.RemoveAt(fieldIndex);
                    }
                }
            }
            return columnMemberInfoDictionary;
        }

        /// <summary>
        /// Candidates are instance fields and properties, public or not, that carry the column
        /// attribute (inherited attributes included) or are declared directly on the runtime type.
        /// Untagged members inherited from a base class, such as IdValues, are left out, while the
        /// tagged protected Component_ stays in.
        /// </summary>
        private List<ColumnMemberInfo> GetAllColumnMemberInfo()
        {
            return
            GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(memberInfo => (memberInfo is FieldInfo && memberInfo.MemberType == MemberTypes.Field) || (memberInfo is PropertyInfo && memberInfo.MemberType == MemberTypes.Property))
                .Select(memberInfo => new ColumnMemberInfo()
                {
                    MemberInfo = memberInfo,
                    Attribute = GetColumnAttribute(memberInfo)
                }).Where(colMemberInfo => colMemberInfo.Attribute != null || colMemberInfo.MemberInfo.DeclaringType == GetType()).ToList();
        }

        private class ColumnMemberInfo
        {
            public MemberInfo MemberInfo { get; set; }
            public MsiDatabaseColumnAttribute Attribute { get; set; }
        }

        private static MsiDatabaseColumnAttribute GetColumnAttribute(MemberInfo memberInfo)
        {
            return (memberInfo.GetCustomAttributes(typeof(MsiDatabaseColumnAttribute), true).FirstOrDefault() as MsiDatabaseColumnAttribute);
        }


        /// <summary>
        /// The key is the runtime type name joined to Id, for example "FileRow_f1". The value is
        /// the row's data contract JSON, so only [DataMember] members travel: for FileRow that is
        /// IdValues, Component_ and TargetPath. Writing it reads TargetPath, which can consult the
        /// session.
        /// </summary>
        public KeyValuePair<string, string> GetCustomActionDataEntry()
        {
            return new KeyValuePair<string, string>(GetCustomActionDataEntryKey(), GetCustomActionDataEntryValue());
        }

        private string GetCustomActionDataEntryKey()
        {
            return $"{GetType().Name}_{Id}";
        }

        private string GetCustomActionDataEntryValue()
        {
            var ser = new DataContractJsonSerializer(GetType());
            using(var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Deserializing runs neither constructors nor FromRecord, so RecordValues stays null and
        /// members without [DataMember] keep default values. Context and Table are reattached
        /// afterwards. Any failure, including JSON of the wrong type, is logged and yields null
        /// rather than an exception.
        /// </summary>
        public static TRow FromCustomActionData(string dataValue, MsiDatabaseTable<TRow> table, MsiDatabaseQueryContext context)
        {
            var type = typeof(TRow);
            var ser = new DataContractJsonSerializer(type);
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(dataValue)))
                {
                    var row = ser.ReadObject(ms) as TRow;
                    row.Context = context;
                    row.Table = table;
                    return row;
                }
            }
            catch(Exception e)
            {
                Log.WriteException("An error occurred while parsing an msi database table row from custom action data. Type: " + type.Name);
                Log.WriteException(e);
                return null;
            }
        }

        public event EventHandler AssignValuesBegin;
        public event EventHandler AssignValuesComplete;
        public event EventHandler AssigningValue;
        public event EventHandler AssignedValue;

        protected virtual void OnAssignValuesBegin() => AssignValuesBegin?.Invoke(this, EventArgs.Empty);
        protected virtual void OnAssignValuesComplete() => AssignValuesComplete?.Invoke(this, EventArgs.Empty);
        protected virtual void OnAssigningValue() => AssigningValue?.Invoke(this, EventArgs.Empty);
        protected virtual void OnAssignedValue() => AssignedValue?.Invoke(this, EventArgs.Empty);

        #region Object derivatives and Equality

        /// <summary>
        /// Goes through the static Equals, so two rows read separately with the same runtime type
        /// and identifier values compare equal even though they are different objects.
        /// </summary>
        public static bool operator ==(MsiDatabaseRow<TRow> row1, MsiDatabaseRow<TRow> row2)
        {
            return Equals(row1, row2);
        }
        public static bool operator !=(MsiDatabaseRow<TRow> row1, MsiDatabaseRow<TRow> row2)
        {
            return !Equals(row1, row2);
        }
        public static bool Equals(MsiDatabaseRow<TRow> row1, MsiDatabaseRow<TRow> row2)
        {
            if(ReferenceEquals(row1, row2))
            {
                return true;
            }
            // Casting to object keeps these null checks from re-entering the overloaded operator
            // and recursing.
            if((object)row1 == null || (object)row2 == null)
            {
                return false;
            }
            if(row1.GetType().Equals(row2.GetType()) == false)
            {
                return false;
            }
            // Uses the dictionary overload, which compares by key rather than by position.
            return row1.MatchesIds(row2.IdValues);
        }
        public virtual bool Equals(MsiDatabaseRow<TRow> other)
        {
            return Equals(this, other);
        }
        public override bool Equals(object other)
        {
            return other is MsiDatabaseRow<TRow> && Equals(this, other as MsiDatabaseRow<TRow>);
        }

        /// <summary>
        /// Compares ids[k] with the k-th entry IdValues enumerates, so ("a","b") matches only when
        /// the first enumerated identifier holds "a" and the second "b". A count mismatch, a null
        /// on either side or any unequal value gives false.
        /// </summary>
        public bool MatchesIds(params string[] ids)
        {
            if(ids == null || IdValues == null)
            {
                return false;
            }
            if(ids.Length != IdValues.Count)
            {
                return false;
            }
            for (int k = 0; k < ids.Length; k++)
            {
                var key = IdValues.ElementAt(k).Key;
                if (key == null)
                {
                    return false;
                }
                if (ids[k] == null || IdValues[key] == null)
                {
                    return false;
                }
                if (ids[k] != IdValues[key])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every key in ids must exist in IdValues with an equal, non-null value. Comparison is
        /// ordinal and case-sensitive, and because the counts match, the two sets of keys are the
        /// same.
        /// </summary>
        public bool MatchesIds(Dictionary<string,string> ids)
        {
            if (ids == null || IdValues == null)
            {
                return false;
            }
            if (ids.Count != IdValues.Count)
            {
                return false;
            }
            for (int k = 0; k < ids.Count; k++)
            {
                var key = ids.ElementAt(k).Key;
                if(key == null)
                {
                    return false;
                }
                if(!IdValues.ContainsKey(key))
                {
                    return false;
                }
                if (ids[key] == null || IdValues[key] == null)
                {
                    return false;
                }
                if (ids[key] != IdValues[key])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns the sequence into an array and uses the positional overload.
        /// </summary>
        public bool MatchesIds(IEnumerable<string> ids) => MatchesIds(ids.ToArray());

        /// <summary>
        /// XORs the runtime type's hash with each identifier value's hash. XOR does not depend on
        /// order, so rows equal under the key-based Equals get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = GetType().GetHashCode();
            foreach(var value in IdValues.Values)
            {
                hash = hash ^ value.GetHashCode();
            }
            return hash;
        }

        #endregion
    }
}
