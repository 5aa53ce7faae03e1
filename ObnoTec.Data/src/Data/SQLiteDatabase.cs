/*
 * Maps plain .NET objects to SQLite tables through one of two connection stacks:
 * System.Data.SQLite for unencrypted or RC4-encrypted files, and Microsoft.Data.Sqlite for
 * SQLCipher files. The constructor picks the stack once and records it in UseModernConnection, and
 * every query and command method branches on that flag. The legacy branch goes through Run with
 * positional ? parameters, while the modern branch rewrites them into named @pN parameters in
 * PrepareSqlCommand. Values pass through static converter tables keyed by exact CLR type:
 * ValueToDb on the way in, ValueFromDb on the way out. A single tracked transaction lets Insert
 * and UpdateTable join an outer transaction instead of nesting one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using ObnoTec.Helpers;
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

namespace ObnoTec.Data
{
    public class SQLiteDatabase : IDisposable
    {
        /// <summary>
        /// Static and shared by every instance; when set, each statement's SQL text is written to
        /// Debug output under the "SQL" category, which only happens in builds where Debug calls
        /// are compiled in.
        /// </summary>
        public static bool LogCommands { get; set; } = false;

        /// <summary>
        /// Only affects the column affinity chosen by GetSqlType when a table is created; reading
        /// and writing values of the type still needs a converter from RegisterConverter.
        /// </summary>
        public static void AddStringType(Type type) => stringTypes.Add(type);

        /// <summary>
        /// Like AddStringType, this only makes GetSqlType emit "integer" for the type and does not
        /// register any value conversion.
        /// </summary>
        public static void AddIntegerType(Type type) => integerTypes.Add(type);

        /// <summary>
        /// Registers the pair of conversions used by ValueToDb and ValueFromDb for exactly type T;
        /// derived or nullable types do not fall back to it.
        /// </summary>
        public static void RegisterConverter<T>(
            Func<object, object> toDb,
            Func<object, object> fromDb)
        {
            // Dictionary.Add throws ArgumentException for a type that already has a converter, so
            // the types registered in the static constructor cannot be re-registered this way.
            toDbConverters.Add(typeof(T), toDb);
            fromDbConverters.Add(typeof(T), fromDb);
        }

        /// <summary>
        /// Per-instance cache from entity type to its lower-cased property name lookup, filled
        /// lazily by ReadItem and ReadModernItem on the first row read for that type.
        /// </summary>
        private Dictionary<Type, Dictionary<string, FieldDescription>> cachedFields = new Dictionary<Type, Dictionary<string, FieldDescription>>();
        /// <summary>
        /// Exactly one of these two connections is opened by the constructor; the other stays null,
        /// and UseModernConnection says which one the methods below use.
        /// </summary>
        private SQLiteConnection connection;
        private Microsoft.Data.Sqlite.SqliteConnection modernConnection;
        /// <summary>
        /// Looked up with the indexer by the runtime type of a value, so writing a value whose type
        /// has no entry throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, object>> toDbConverters = new Dictionary<Type, Func<object, object>>();
        private static readonly Dictionary<Type, Func<object, object>> fromDbConverters = new Dictionary<Type, Func<object, object>>();
        /// <summary>
        /// The three type sets only steer GetSqlType; a type in none of them gets the blob
        /// affinity.
        /// </summary>
        private static readonly HashSet<Type> stringTypes = new HashSet<Type>() { typeof(string) };
        /// <summary>
        /// DateTime and TimeSpan are listed as integers because their converters store the Ticks
        /// count as a long.
        /// </summary>
        private static readonly HashSet<Type> integerTypes = new HashSet<Type>() {
            typeof(sbyte), typeof(short), typeof(int), typeof(long),
            typeof(byte), typeof(ushort), typeof(uint),typeof(ulong),
            typeof(bool),
            typeof(TimeSpan), typeof(DateTime)
        };
        private static readonly HashSet<Type> realTypes = new HashSet<Type>() { typeof(float), typeof(double), typeof(decimal) };

        /// <summary>
        /// Static field initializers run before this body, so the converter dictionaries already
        /// exist when these registrations are added.
        /// </summary>
        static SQLiteDatabase()
        {
            // The object entry lets a property typed object pass through unchanged in both
            // directions.
            RegisterConverter<object>(x => x, x => x);
            RegisterConverter<byte[]>(x => x, x => x);
            // Reads go through Convert because SQLite hands integers back as long; for example, a
            // stored 7 comes back as 7L and Convert.ToByte turns it into a byte.
            RegisterConverter<byte>(x => x, x => Convert.ToByte(x));
            RegisterConverter<short>(x => x, x => Convert.ToInt16(x));
            RegisterConverter<ushort>(x => x, x => Convert.ToUInt16(x));
            RegisterConverter<int>(x => x, x => Convert.ToInt32(x));
            RegisterConverter<uint>(x => x, x => Convert.ToUInt32(x));
            RegisterConverter<long>(x => x, x => Convert.ToInt64(x));
            RegisterConverter<ulong>(x => x, x => Convert.ToUInt64(x));
            RegisterConverter<float>(x => x, x => Convert.ToSingle(x));
            RegisterConverter<double>(x => x, x => Convert.ToDouble(x));
            RegisterConverter<string>(x => x, x => Convert.ToString(x));
            // Booleans are stored as 1 or 0, and any nonzero stored integer reads back as true.
            RegisterConverter<bool>(x => (bool)x ? 1 : 0, x => Convert.ToInt32(x) != 0);
            // Stored as the Ticks count, so a TimeSpan of one second is written as 10000000;
            // DateTime values read back with an unspecified Kind because only ticks are kept.
            RegisterConverter<DateTime>(x => ((DateTime)x).Ticks, x => new DateTime(Convert.ToInt64(x)));
            RegisterConverter<TimeSpan>(x => ((TimeSpan)x).Ticks, x => new TimeSpan(Convert.ToInt64(x)));
            // Numeric arrays are stored as raw byte blobs in memory order, so an int[] {1, 2}
            // becomes 8 bytes and reads back as two ints.
            RegisterConverter<ushort[]>(x => WriteArray<ushort>(x, sizeof(ushort)), x => ReadArray<ushort>(x, sizeof(ushort)));
            RegisterConverter<int[]>(x => WriteArray<int>(x, sizeof(int)), x => ReadArray<int>(x, sizeof(int)));
            RegisterConverter<double[]>(x => WriteArray<double>(x, sizeof(double)), x => ReadArray<double>(x, sizeof(double)));

        }

        /// <summary>
        /// True when the SQLCipher connection through Microsoft.Data.Sqlite is open; every data
        /// method checks it to pick its code path.
        /// </summary>
        public bool UseModernConnection { get; private set; }
        /// <summary>
        /// True only when the System.Data.SQLite connection was opened with a password, that is, an
        /// RC4-encrypted file; an unencrypted legacy file leaves it false.
        /// </summary>
        public bool UsesLegacyConnection { get; private set; }
        /// <summary>
        /// Set first from the analyzer's result in the constructor, then overwritten by whichever
        /// Open method runs, so it ends up describing the connection actually opened.
        /// </summary>
        public ObnoTec.Helpers.DatabaseEncryptionAnalyzer.EncryptionType EncryptionType { get; private set; }

        /// <summary>
        /// Creates a manager to provide performant access to SQLite database
        /// </summary>
        /// <param name="file">The database file to open or create-new</param>
        /// <param name="password">An optional password used to open or create the database</param>
        public SQLiteDatabase(string file, string password = null)
        {
            // The adjusted path is used only for opening connections; the existence check and the
            // encryption analysis below still use the path as given.
            var filePath = AddSlashesIfNetworkShare(file);

            // A missing file is created by the connection open itself, and the password alone
            // decides its format: none gives an unencrypted legacy file, any password gives a
            // SQLCipher file.
            if (!File.Exists(file))
            {
                CreateNewDatabase(filePath, password);
            }
            else
            {
                // For an existing file, the analyzer's status decides which stack opens it,
                // regardless of whether a password was passed.
                var analysis = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, password);
                EncryptionType = analysis.EncryptionType;

                // Only three statuses lead to an open connection; every other status throws, so a
                // constructed instance always holds one open connection.
                switch (analysis.Status)
                {
                    case DatabaseStatus.AccessibleNoPassword:
                        OpenLegacyConnection(filePath, null);
                        break;

                    // RC4-encrypted files can only be opened by System.Data.SQLite, so a password
                    // is required here and the legacy stack is used.
                    case DatabaseStatus.RequiresLegacyDecryption:
                        if (string.IsNullOrEmpty(password))
                            throw new Exception("Database requires a password (RC4 legacy encryption).");
                        OpenLegacyConnection(filePath, password);
                        break;

                    // SQLCipher files go to the Microsoft.Data.Sqlite stack, which also needs a
                    // non-empty password.
                    case DatabaseStatus.RequiresSQLCipherPassword:
                        if (string.IsNullOrEmpty(password))
                            throw new Exception("Database requires a password (SQLCipher encryption).");
                        OpenModernConnection(filePath, password);
                        break;

                    // An encrypted file whose scheme the analyzer could not identify is rejected
                    // rather than guessed at.
                    case DatabaseStatus.RequiresPassword:
                        throw new Exception("Database requires a password but encryption type could not be determined.");
                    case DatabaseStatus.FileNotFound:
                        throw new FileNotFoundException("Database file not found.", file);
                    case DatabaseStatus.Corrupted:
                        throw new Exception("Database file is corrupted.");
                    default:
                        throw new Exception($"Unknown database status: {analysis.Status}");
                }
            }
        }

        private void CreateNewDatabase(string filePath, string password)
        {
            // An empty string counts the same as null here, so it creates an unencrypted file
            // rather than an encrypted one.
            if (string.IsNullOrEmpty(password))
            {
                OpenLegacyConnection(filePath, null);
            }
            else
            {
                OpenModernConnection(filePath, password);
            }
        }

        private void OpenLegacyConnection(string filePath, string password)
        {
            // Write-ahead logging is requested through the connection string; a null Password
            // opens the file without encryption.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = filePath,
                Password = password,
                JournalMode = SQLiteJournalModeEnum.Wal
            };
            connection = new SQLiteConnection(builder.ConnectionString);
            connection.Open();
            UseModernConnection = false;
            // Both flags and EncryptionType follow the password: null or empty means an
            // unencrypted file, anything else means RC4.
            UsesLegacyConnection = !string.IsNullOrEmpty(password);
            EncryptionType = string.IsNullOrEmpty(password) ? EncryptionType.None : EncryptionType.RC4Legacy;
        }

        private void OpenModernConnection(string filePath, string password)
        {
            // ReadWriteCreate makes the open create the file when it does not exist, which is what
            // CreateNewDatabase relies on for new encrypted databases.
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = SQLCipherEncryptionHelper.DataSource(filePath),
                Password = password,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate
            };

            modernConnection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            modernConnection.Open();

            using (var cmd = modernConnection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }

            UseModernConnection = true;
            UsesLegacyConnection = false;
            EncryptionType = EncryptionType.SQLCipher;
        }

        /// <summary>
        /// Holds the one real transaction of this instance; while it is set, BeginTransaction hands
        /// out no-op transactions so nested callers join the outer one.
        /// </summary>
        private IDbTransaction activeTransaction = null;

        /// <summary>
        /// Begin a transaction in database connection
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            // A nested call gets a NoOpTransaction, so committing or disposing it leaves the outer
            // transaction's outcome to its owner.
            if (activeTransaction != null)
            {
                return new NoOpTransaction();
            }

            // The transaction is started on whichever connection the constructor opened.
            if (UseModernConnection)
            {
                activeTransaction = modernConnection.BeginTransaction();
            }
            else
            {
                activeTransaction = connection.BeginTransaction();
            }

            // The wrapper receives a callback that clears activeTransaction, so once it runs a
            // later BeginTransaction starts a real transaction again.
            return new TransactionWrapper(activeTransaction, () => activeTransaction = null);
        }

        /// <summary>
        /// Both paths read every row into a List before returning, so the reader and command are
        /// closed when the caller starts enumerating.
        /// </summary>
        public IEnumerable<T> Query<T>(string sql, params object[] parameters) where T : new()
        {
            if (UseModernConnection)
            {
                if (LogCommands) Debug.WriteLine(sql, "SQL");

                // The modern path bypasses Run, because Run's modern branch cannot run reader
                // operations.
                using (var modernCmd = modernConnection.CreateCommand())
                {
                    PrepareSqlCommand(modernCmd, sql, parameters);

                    using (var reader = modernCmd.ExecuteReader())
                    {
                        // Each row becomes a new T through ReadModernItem; columns with no
                        // matching property are ignored.
                        var list = new List<T>();
                        while (reader.Read())
                            list.Add(ReadModernItem<T>(reader));
                        return list;
                    }
                }
            }

            // Legacy path: Run builds the positional-parameter command and this delegate reads the
            // rows with ReadItem.
            return Run(command =>
            {
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<T>();
                    while (reader.Read())
                        list.Add(ReadItem<T>(reader));
                    return list;
                }
            }, sql, parameters);
        }

        /// <summary>
        /// Returns only the first column of each row, converted with the converter registered for
        /// T, so T must be a registered type or an enum.
        /// </summary>
        public IEnumerable<T> QueryColumn<T>(string sql, params object[] parameters)
        {
            if (UseModernConnection)
            {
                if (LogCommands) Debug.WriteLine(sql, "SQL");

                using (var modernCmd = modernConnection.CreateCommand())
                {
                    PrepareSqlCommand(modernCmd, sql, parameters);

                    using (var reader = modernCmd.ExecuteReader())
                    {
                        var list = new List<T>();
                        // A NULL cell becomes DBNull, then null in ValueFromDb, and the converter
                        // decides the result; for an int column this gives 0, because
                        // Convert.ToInt32(null) is 0.
                        while (reader.Read())
                            list.Add((T)ValueFromDb(typeof(T), reader.GetValue(0)));
                        return list;
                    }
                }
            }

            return Run(command =>
            {
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<T>();
                    while (reader.Read())
                        list.Add((T)ValueFromDb(typeof(T), reader.GetValue(0)));
                    return list;
                }
            }, sql, parameters);
        }

        /// <summary>
        /// Runs the full query and keeps only the first row; when no row matches, the result is
        /// default(T), which is null for class types.
        /// </summary>
        public T QueryRow<T>(string sql, params object[] parameters) where T : new()
        {
            return Query<T>(sql, parameters).FirstOrDefault();
        }

        /// <summary>
        /// Reads the first column of the first row; when there are no rows, ExecuteScalar gives
        /// null and the converter turns it into T's value, for example 0 for long.
        /// </summary>
        public T QueryValue<T>(string sql, params object[] parameters)
        {
            if (UseModernConnection)
            {
                if (LogCommands) Debug.WriteLine(sql, "SQL");

                using (var modernCmd = modernConnection.CreateCommand())
                {
                    PrepareSqlCommand(modernCmd, sql, parameters);
                    var value = modernCmd.ExecuteScalar();
                    // The cast needs the converter's output type to match T exactly, which holds
                    // for the registered numeric converters and for enums.
                    return (T)ValueFromDb(typeof(T), value);
                }
            }

            return Run(command =>
            {
                object value = command.ExecuteScalar();
                return (T)ValueFromDb(typeof(T), value);
            }, sql, parameters);
        }

        /// <summary>
        /// Returns the affected-row count reported by the provider; Update relies on it being
        /// exactly 1.
        /// </summary>
        public int Execute(string sql, params object[] parameters)
        {
            if (UseModernConnection)
            {
                if (LogCommands) Debug.WriteLine(sql, "SQL");

                using (var modernCmd = modernConnection.CreateCommand())
                {
                    PrepareSqlCommand(modernCmd, sql, parameters);
                    return modernCmd.ExecuteNonQuery();
                }
            }

            return Run(command => command.ExecuteNonQuery(), sql, parameters);
        }

        public void Dispose()
        {
            // Finalization is suppressed because disposing releases both connections; the class
            // declares no finalizer of its own.
            Dispose(true);
            GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Both connections are nulled after disposal, so a second Dispose call does nothing, but
        /// any later query would fail on the null connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }

            if (modernConnection != null)
            {
                modernConnection.Dispose();
                modernConnection = null;
            }
        }

        public void Insert(object obj)
        {
            // A null object is ignored silently, with no SQL sent.
            if (obj == null)
                return;

            var t1 = TypeDescription.Get(obj.GetType());
            // With an auto key, only Fields is written, the same set CreateTable lists after the
            // key column, so SQLite assigns the key; otherwise AllFields supplies the key too.
            var fields = t1.IsKeyAuto ? t1.Fields : t1.AllFields;

            // Column names and values are built from the same field sequence, so their positions
            // match; for fields Name and Age this gives "INSERT INTO T (name,age) VALUES (?,?)".
            var names = string.Join(",", fields.Select(f => GetColumnName(f)));
            var values = string.Join(",", fields.Select(f => "?"));
            // Values are passed raw here and converted by ValueToDb when the command parameters
            // are bound.
            var data = fields.Select(f => f.GetValue(obj)).ToArray();
            var sql = $"INSERT INTO {t1.TableName} ({names}) VALUES ({values})";

            // Inserting always has to occur inside a transaction (in order to get the rowid).
            // If we already have one, don't open a new one.
            var hasTransaction = activeTransaction != null;

            // activeTransaction is checked directly instead of always calling BeginTransaction, so
            // a nested insert does not create a NoOpTransaction.
            if (!hasTransaction)
            {
                using (var transaction = BeginTransaction())
                {
                    Execute(sql, data);
                    // last_insert_rowid is per connection, so it is read right after the insert
                    // and before the commit, and written back into the object's key.
                    if (t1.IsKeyAuto)
                    {
                        var rowId = QueryValue<long>("SELECT last_insert_rowid()");
                        t1.Key.SetValue(obj, rowId);
                    }
                    transaction.Commit();
                }
            }
            else
            {
                // Inside a caller's transaction the insert and the rowid read still run back to
                // back; committing is left to the caller.
                Execute(sql, data);
                if (t1.IsKeyAuto)
                {
                    var rowId = QueryValue<long>("SELECT last_insert_rowid()");
                    t1.Key.SetValue(obj, rowId);
                }
            }
        }

        /// <summary>
        /// Updates the values of the object in database. The TypeDescription of the obj parameter must have a key.
        /// </summary>
        /// <param name="obj">The object to be updated. Must have a key.</param>
        /// <returns>true, if the item was updated</returns>
        public bool Update(object obj)
        {
            // A null object counts as not updated.
            if (obj == null)
                return false;

            var t = TypeDescription.Get(obj.GetType());
            var updatableFields = t.Fields;

            // Every non-key field is written; each gets "col=?" in the same order as its value in
            // data below.
            var names = string.Join(",", updatableFields.Select(f => GetColumnName(f) + "=?"));
            // The key value goes last to fill the WHERE clause's placeholder, after all the SET
            // values.
            var data = updatableFields.Select(f => f.GetValue(obj)).Concat(new object[] { t.Key.GetValue(obj) }).ToArray();
            var sql = $"UPDATE {t.TableName} SET {names} WHERE {GetColumnName(t.Key)}=?";

            // true only when exactly one row changed, so a missing key, or a key that matches
            // several rows, returns false.
            return Execute(sql, data) == 1;
        }

        /// <summary>
        /// Updates the values of the object in database. The TypeDescription of the obj parameter must have a key.
        /// </summary>
        /// <param name="obj">The object to be updated. Must have a key.</param>
        /// <returns>true, if the item was updated</returns>
        public bool Update(object obj, params string[] updateFields)
        {
            if (obj == null)
                return false;

            var t = TypeDescription.Get(obj.GetType());
            // updateFields is matched against property names, not column names, and the match is
            // case-sensitive; fields keep their declared order whatever order the names were given
            // in.
            var updatableFields = t.Fields.Where(f => updateFields.Contains(f.Name));

            var names = string.Join(",", updatableFields.Select(f => GetColumnName(f) + "=?"));
            // The filtered sequence is enumerated twice, here and for names above, and yields the
            // same fields in the same order both times, so placeholders and values stay aligned.
            var data = updatableFields.Select(f => f.GetValue(obj)).Concat(new object[] { t.Key.GetValue(obj) }).ToArray();
            var sql = $"UPDATE {t.TableName} SET {names} WHERE {GetColumnName(t.Key)}=?";

            return Execute(sql, data) == 1;
        }

        /// <summary>
        /// Deletes the given object from database. The TypeDescription of the given object must have a key.
        /// </summary>
        /// <param name="obj">The object to delete. It must have a key.</param>
        public void Delete(object obj)
        {
            // Nothing is reported back, so the caller cannot tell whether a row was actually
            // deleted.
            if (obj == null) return;
            var type = TypeDescription.Get(obj.GetType());

            var sql = $"DELETE FROM {type.TableName} WHERE {GetColumnName(type.Key)}=?";
            // The key is read from the object itself and bound as the only parameter.
            Execute(sql, type.Key.GetValue(obj));
        }

        /// <summary>
        /// Delete the entity that matches the given id. The TypeDescription must have a key.
        /// </summary>
        /// <typeparam name="T">TypeDescription to delete from.</typeparam>
        /// <param name="id">The id of the entity to delete.</param>
        public void DeleteById<T>(object id) where T : new()
        {
            var type = TypeDescription.Get(typeof(T));
            var sql = $"DELETE FROM {type.TableName} WHERE {GetColumnName(type.Key)}=?";
            // id is bound as given through ValueToDb, so its runtime type must have a registered
            // converter or be an enum.
            Execute(sql, id);
        }

        /// <summary>
        /// Attempts to retrieve an object with the given primary key from the database.
        /// Requires the TypeDescription to have a key/primary key.
        /// Throws an exception if fetching the TypeDescription key fails.
        /// </summary>
        /// <typeparam name="T">The type of the entity to retrieve. Must have a key.</typeparam>
        /// <param name="id">The primary key of the entity to retrieve.</param>
        /// <returns>The object with the given primary key, or the default value if not found.</returns>
        public T QueryById<T>(object id) where T : new()
        {
            var type = TypeDescription.Get(typeof(T));
            // SELECT * relies on ReadItem or ReadModernItem to map columns by name, so extra table
            // columns are ignored.
            var sql = $"SELECT * FROM {type.TableName} WHERE {GetColumnName(type.Key)}=?";
            return QueryRow<T>(sql, id);
        }

        /// <summary>
        /// Fetches all rows from the table associated with the TypeDescription.
        /// </summary>
        /// <typeparam name="T">The type of the TypeDescription to retrieve.</typeparam>
        /// <returns>An IEnumerable containing all rows in the table.</returns>
        public IEnumerable<T> QueryAll<T>() where T : new()
        {
            // Reads the entire table into memory through Query.
            var type = TypeDescription.Get(typeof(T));
            var sql = $"SELECT * FROM {type.TableName}";
            return Query<T>(sql);
        }

        public void QueryAllFields(Type type)
        {
            // Probes a table for the columns the type expects: the SELECT lists every column, and
            // SQLite rejects it if any is missing or misnamed.
            var typeDesc = TypeDescription.Get(type);
            try
            {
                var fieldNames = string.Join(", ", typeDesc.AllFields.Select(f => GetColumnName(f)));
                // The WHERE clause and LIMIT keep the probe from returning data when a key exists;
                // without a key, at most one row is read.
                var whereClause = typeDesc.Key != null ? $"WHERE {GetColumnName(typeDesc.Key)} IS NULL" : "";
                var query = $"SELECT {fieldNames} FROM {typeDesc.TableName} {whereClause} LIMIT 1";

                // The reader is opened only so the statement executes; no row is read.
                Run(command =>
                {
                    using (var reader = command.ExecuteReader())
                    {
                        return 0;
                    }
                }, query);
            }
            catch (Exception e)
            {

                // Any failure is rethrown with the table name added, and the original exception is
                // kept as the inner exception.
                throw new Exception("Integrity error in table: '" + typeDesc.TableName + "': " + e.Message, e);
            }
        }

        public string TableName<T>() where T : new()
        {
            // Returns the table name from TypeDescription without touching the database.
            var type = TypeDescription.Get(typeof(T));
            return type.TableName;
        }

        /// <summary>
        /// Creates a new table based on the <see cref="Type"/>
        /// </summary>
        /// <param name="t">The type that defines the table</param>
        public void CreateTable(Type t)
        {
            try
            {
                var type = TypeDescription.Get(t);
                var primaryKeyDef = "";
                // A type without a key gets a table with only its Fields columns and no declared
                // primary key.
                if (type.Key != null)
                {
                    // For an auto int key Id this yields "id integer primary key autoincrement, ";
                    // the trailing comma joins it to the field list.
                    primaryKeyDef = $"{GetColumnName(type.Key)} {GetSqlType(type.Key.Type)} primary key {(type.IsKeyAuto ? "autoincrement" : "")}, ";
                }
                var fieldDefinitions = string.Join(",", type.Fields.Select(f => GetColumnName(f) + " " + GetSqlType(f.Type)));
                // With fields Name and Age this builds "CREATE TABLE T (id integer primary key
                // autoincrement,  name text,age integer)".
                var query = $"CREATE TABLE {type.TableName} ({primaryKeyDef} {fieldDefinitions})";
                Execute(query);
            }
            catch (Exception e)
            {
                // Every failure, including one from the database, is rethrown with the type name,
                // and the cause is kept as the inner exception.
                throw new Exception("Failed to create table for type: " + t.Name, e);
            }
        }

        /// <summary>
        /// Updates a table in SQLite to match the given <see cref="Type"/> spec. This requires
        /// copying and recreating the table, which can be a lengthy activity.
        /// </summary>
        /// <param name="t">The type that defines the table</param>
        /// <param name="fieldMappings">map of Dictionary[DestinationField, SourceField] to go in and out of the new DB</param>
        public void UpdateTable(Type t, Dictionary<string, string> fieldMappings = null)
        {
            // Runs as one transaction; if a transaction is already active, this joins it through
            // BeginTransaction's no-op transaction.
            using (var transaction = BeginTransaction())
            {
                // The code reads keys as old column names and values as new column names; the
                // caller's dictionary is changed in place when one is passed.
                fieldMappings = fieldMappings ?? new Dictionary<string, string>();
                var type = TypeDescription.Get(t);
                foreach (var field in type.AllFields)
                {
                    var columnName = GetColumnName(field);
                    // Each current column maps to itself unless it already appears as a key or a
                    // value; for example, with {"fullname": "name"}, the field name gets no
                    // identity entry, and the copy is id→id, fullname→name.
                    if (!fieldMappings.ContainsKey(columnName) && !fieldMappings.ContainsValue(columnName))
                        fieldMappings.Add(columnName, columnName);
                }

                // The fixed name _temp_ means the rename fails if a table of that name already
                // exists.
                Execute("ALTER TABLE " + type.TableName + " RENAME TO _temp_", type.TableName);
                // CreateTable builds the new layout under the original name, and its failure ends
                // the method before any data is copied.
                CreateTable(t);

                // The old column names are read from the renamed table's schema in column order,
                // and that order sets the column order of the copy statement.
                var legacyFields = QueryColumn<string>("SELECT name FROM pragma_table_info('_temp_')").ToList();

                if (legacyFields.Count > 0)
                {
                    var newFields = new List<string>();
                    var oldFields = new List<string>();
                    foreach (var field in legacyFields)
                    {
                        // Old columns with no mapping entry are dropped, and new columns that
                        // receive nothing get their default value.
                        if (fieldMappings.ContainsKey(field))
                        {
                            oldFields.Add(field);
                            newFields.Add(fieldMappings[field]);
                        }
                    }

                    // Copies all rows in one statement; for the example above, "INSERT INTO T
                    // (id,name) SELECT id,fullname FROM _temp_".
                    Execute("INSERT INTO " + type.TableName + " (" + string.Join(",", newFields) + ") SELECT " + string.Join(",", oldFields) + " FROM _temp_");
                }

                // The old table is dropped only after the copy has succeeded, inside the same
                // transaction.
                Execute("DROP TABLE _temp_");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Simple table rename
        /// </summary>
        /// <param name="oldName">The old table name</param>
        /// <param name="newName">The new table name</param>
        public void RenameTable(string oldName, string newName)
        {
            // Both names are placed into the SQL text as given, so they must already be valid
            // table identifiers.
            Execute("ALTER TABLE " + oldName + " RENAME TO " + newName);
        }


        private string GetColumnName(FieldDescription field)
        {
            // An explicit ColumnName attribute overrides the default, which is the property name
            // lower-cased with the invariant culture; the attribute is looked up by reflection on
            // every call.
            var customAttribute = field.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false)
                                                 .FirstOrDefault() as ColumnNameAttribute;
            return customAttribute != null ? customAttribute.Name : field.Name.ToLowerInvariant();
        }

        private T Run<T>(Func<SQLiteCommand, T> action, string sql, params object[] parameters)
        {
            // Logs here as well, because QueryAllFields reaches the database only through Run.
            if (LogCommands) Debug.WriteLine(sql, "SQL");

            if (UseModernConnection)
            {
                // Modern connection path using Microsoft.Data.Sqlite
                using (var modernCmd = modernConnection.CreateCommand())
                {
                    PrepareSqlCommand(modernCmd, sql, parameters);
                    // On this stack, the legacy delegate cannot run, so ExecuteModernCommand picks
                    // an execution kind for the command instead.
                    return ExecuteModernCommand(modernCmd, action);
                }
            }
            else
            {
                // Legacy connection path using System.Data.SQLite
                using (var command = new SQLiteCommand(connection))
                {
                    // Handle legacy ??? placeholder if present
                    if (sql.Contains("???"))
                    {
                        // An empty expansion would leave "IN ()", so an empty parameter list is
                        // rejected before any SQL is built.
                        if (parameters.Length == 0)
                        {
                            throw new ArgumentException("Cannot use ??? placeholder with empty parameters array. Check if the collection is empty before executing the query.", "parameters");
                        }
                        
                        // ??? stands for a whole list: with three parameters it becomes "?,?,?",
                        // so one call can bind a collection into an IN clause.
                        string placeholders = string.Join(",", Enumerable.Range(0, parameters.Length).Select(i => "?"));
                        sql = sql.Replace("???", placeholders);
                    }

                    command.CommandText = sql;
                    foreach (var arg in parameters)
                    {
                        // Parameters have no names and bind by position in argument order; each
                        // value is converted first, and null stays null.
                        var param = new SQLiteParameter(null, ValueToDb(arg));
                        command.Parameters.Add(param);
                    }

                    return action(command);
                }
            }
        }

        private void PrepareSqlCommand(Microsoft.Data.Sqlite.SqliteCommand command, string sql, object[] parameters)
        {
            // Same rule as in Run: ??? with no parameters is rejected before any SQL is built.
            if (parameters.Length == 0 && sql.Contains("???"))
            {
                throw new ArgumentException("Cannot use ??? placeholder with empty parameters array. Check if the collection is empty before executing the query.", "parameters");
            }

            // Convert ? to @pN parameters for modern connection
            if (parameters.Length > 0)
            {
                // Handle ??? placeholder by converting to @pN
                if (sql.Contains("???"))
                {
                    // Replace ??? with @p0,@p1,...@pN
                    string placeholders = string.Join(",", Enumerable.Range(0, parameters.Length).Select(i => "@p" + i));
                    // With three parameters, "IN (???)" becomes "IN (@p0,@p1,@p2)", matching the
                    // parameter names created below.
                    sql = sql.Replace("???", placeholders);
                }
                else
                {
                    // Replace ? with @pN, going backwards to avoid shifting positions
                    for (int i = parameters.Length - 1; i >= 0; i--)
                    {
                        // Placeholders are matched purely by where ? characters appear, from the
                        // end backwards; with two parameters, "a=? AND b=?" first becomes "a=? AND
                        // b=@p1", then "a=@p0 AND b=@p1".
                        int lastParamIndex = sql.LastIndexOf('?');
                        if (lastParamIndex >= 0)
                        {
                            // Any ? characters beyond the parameter count stay as they are,
                            // because the loop only runs once for each parameter.
                            sql = sql.Substring(0, lastParamIndex) + "@p" + i + sql.Substring(lastParamIndex + 1);
                        }
                    }
                }
            }

            command.CommandText = sql;

            // Names @p0 to @pN match the rewritten text, so the i-th argument binds to the i-th
            // placeholder counted from the start.
            for (int i = 0; i < parameters.Length; i++)
            {
                var param = command.CreateParameter();
                param.ParameterName = "@p" + i;
                // A null argument is bound as DBNull.Value so that it reaches the database as SQL
                // NULL.
                param.Value = ValueToDb(parameters[i]) ?? DBNull.Value;
                command.Parameters.Add(param);
            }
        }

        private T ExecuteModernCommand<T>(Microsoft.Data.Sqlite.SqliteCommand modernCmd, Func<SQLiteCommand, T> legacyAction)
        {
            // The execution kind is chosen from text in the delegate's method name, not from what
            // the delegate does.
            string actionMethodName = legacyAction.Method.Name;

            // Reader delegates are refused because their rows would need a legacy reader; the
            // Query methods call ReadModernItem directly instead.
            if (actionMethodName.Contains("ExecuteReader") || actionMethodName.Contains("<Query>"))
            {
                // This is a query operation - but should be handled by the Query methods directly
                throw new InvalidOperationException("Reader operations should be handled by Query method overrides");
            }
            else if (actionMethodName.Contains("ExecuteScalar") || actionMethodName.Contains("<QueryValue>"))
            {
                var value = modernCmd.ExecuteScalar();
                var type = typeof(T);
                var converted = ValueFromDb(type, value);
                // As in QueryValue, a null or DBNull result goes through the converter for T.
                return (T)converted;
            }
            else if (actionMethodName.Contains("ExecuteNonQuery") || actionMethodName.Contains("<Execute>"))
            {
                int result = modernCmd.ExecuteNonQuery();
                // The row count is boxed and unboxed as T, so this only works when T is int.
                return (T)(object)result;
            }
            else
            {
                // Generic execution as ExecuteNonQuery
                int result = modernCmd.ExecuteNonQuery();
                // Any other delegate runs as a non-query, and T again has to be int.
                return (T)(object)result;
            }
        }

        private T ReadItem<T>(SQLiteDataReader reader) where T : new()
        {
            var type = typeof(T);
            var item = new T();

            // The cache keys are lower-cased property names, even for properties renamed by
            // ColumnName.
            Dictionary<string, FieldDescription> cachedFields;
            if (!this.cachedFields.TryGetValue(type, out cachedFields))
            {
                var typeDesc = TypeDescription.Get(type);
                // ToDictionary throws if two properties differ only by case, because they would
                // share one key.
                cachedFields = typeDesc.AllFields.ToDictionary(f => f.Name.ToLowerInvariant());
                this.cachedFields.Add(type, cachedFields);
            }

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // The legacy stack's column name is used as returned, so only an all-lower-case
                // column hits the name cache directly.
                var fieldName = reader.GetName(i);
                if (cachedFields.TryGetValue(fieldName, out var field))
                {
                    var convertedValue = ValueFromDb(field.Type, reader[i]);
                    field.SetValue(item, convertedValue);
                }
                else
                {
                    // The fallback compares attribute names case-sensitively with the column name;
                    // a column matching neither check is ignored, and the property keeps the value
                    // new T() gave it.
                    field = cachedFields.Values.FirstOrDefault(f =>
                    {
                        var columnAttribute = f.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false)
                                                        .FirstOrDefault() as ColumnNameAttribute;
                        return columnAttribute != null && columnAttribute.Name == fieldName;
                    });
                    if (field != null)
                    {
                        var convertedValue = ValueFromDb(field.Type, reader[i]);
                        field.SetValue(item, convertedValue);
                    }
                }
            }

            return item;
        }

        private T ReadModernItem<T>(Microsoft.Data.Sqlite.SqliteDataReader reader) where T : new()
        {
            var type = typeof(T);
            var item = new T();

            // Retrieve (or build once) a lower-case-name → FieldDescription map
            Dictionary<string, FieldDescription> cachedFields;
            if (!this.cachedFields.TryGetValue(type, out cachedFields))
            {
                var typeDesc = TypeDescription.Get(type);
                cachedFields = typeDesc.AllFields
                                         .ToDictionary(f => f.Name.ToLowerInvariant());
                this.cachedFields.Add(type, cachedFields);
            }

            // Map each column returned by SQLite to its strongly-typed property
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Unlike ReadItem, the column name is lower-cased here, so column names match
                // properties regardless of case.
                var fieldName = reader.GetName(i).ToLowerInvariant();
                if (cachedFields.TryGetValue(fieldName, out var field))
                {
                    var columnValue = reader[i];
                    var converted = ValueFromDb(field.Type, columnValue);
                    field.SetValue(item, converted);
                }
                else
                {
                    field = cachedFields.Values.FirstOrDefault(f =>
                    {
                        var columnAttribute = f.Property.GetCustomAttributes(typeof(ColumnNameAttribute), false)
                                                        .FirstOrDefault() as ColumnNameAttribute;
                        // The attribute name is lower-cased too, so a ColumnName attribute matches
                        // without regard to case on this stack.
                        return columnAttribute != null && columnAttribute.Name.ToLowerInvariant() == fieldName;
                    });
                    if (field != null)
                    {
                        var convertedValue = ValueFromDb(field.Type, reader[i]);
                        field.SetValue(item, convertedValue);
                    }
                }
            }

            return item;
        }

        private static object ValueFromDb(Type type, object value)
        {
            // SQL NULL arrives as DBNull and is turned into null before conversion, so converters
            // see null and not DBNull.
            if (value is DBNull)
                value = null;

            // Enums are read through Convert.ToInt32, so a NULL enum column becomes the member
            // whose value is 0.
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt32(value));
            else
                return fromDbConverters[type].Invoke(value);
        }

        private static object ValueToDb(object value)
        {
            // null is returned unchanged; each caller decides how to bind it.
            if (value == null)
                return value;

            Type type = value.GetType();
            if (type.IsEnum)
                return (int)value;
            else
                return toDbConverters[type].Invoke(value);
        }

        private static object ReadArray<T>(object obj, int size)
        {
            byte[] input = (byte[])obj;
            if (input == null) return null;
            // The element count is the byte length divided by the element size, so a 12-byte blob
            // read as double[] gives 1 element and the copy then throws, because 12 is not a
            // multiple of 8.
            T[] list = new T[input.Length / size];
            // BlockCopy copies raw bytes in the machine's byte order, the same order WriteArray
            // used to store them.
            Buffer.BlockCopy(input, 0, list, 0, input.Length);
            return list;
        }
        private static byte[] WriteArray<T>(object obj, int size)
        {
            var input = (T[])obj;
            if (input == null) return null;
            // A two-element double array becomes a 16-byte blob; null stays null and is stored as
            // NULL.
            var output = new byte[input.Length * size];
            Buffer.BlockCopy(input, 0, output, 0, output.Length);
            return output;
        }

        private static string GetSqlType(Type type)
        {
            // The first matching set wins; enums are stored as integers, and any unlisted type,
            // including byte[] and the array types, gets the blob affinity.
            if (stringTypes.Contains(type))
                return "text";
            else if (type.IsEnum || integerTypes.Contains(type))
                return "integer";
            else if (realTypes.Contains(type))
                return "real";
            else
                return "blob";
        }

        private string AddSlashesIfNetworkShare(string file)
        {
            //regex for discovering network shares
            if (System.Text.RegularExpressions.Regex.IsMatch(file, @"^[\\]{2}[^\\]"))
                file = file.Insert(0, @"\\");
            return file;
        }

    }
}
