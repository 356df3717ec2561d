/*
 * Base class for a PostgreSQL-backed catalogue. It runs migrations, opens an Npgsql data source
 * and then lets a derived class build its schema through CreateSchema. Every query helper goes
 * through ExecuteOnConnection, which uses the connection leased to the current async flow, or
 * otherwise opens a short-lived connection for that one call. A lease is set by BeginTransaction
 * and stays in place until ReleaseTransactionLease clears it; OpenConnection also sets one while
 * the schema is created. Result rows are mapped onto new objects by reflection, and JSON text is
 * deserialized into properties that are not strings.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using Catalogue.Data;
using Npgsql;

namespace DBMS
{
    public abstract class PostgreSQL
    {
        /// <summary>
        /// SQL predicate that matches only rows that have not been soft-deleted, meaning deleted_at
        /// is unset.
        /// </summary>
        internal const string ActiveRowFilter = "deleted_at IS NULL";
        /// <summary>
        /// Static and async-local, so the lease belongs to the current async flow and not to one
        /// instance. Any instance's helpers that run in that flow use the leased connection.
        /// </summary>
        private static readonly AsyncLocal<ConnectionLease?> ActiveLease = new AsyncLocal<ConnectionLease?>();
        private NpgsqlDataSource? _dataSource;

        /// <summary>
        /// Runs once before the class is first used, so the Npgsql switch is set before this class
        /// opens any connection.
        /// </summary>
        static PostgreSQL()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        /// <summary>
        /// Becomes true once OpenConnection has created the data source, and false again after
        /// ResetConnectionForTests.
        /// </summary>
        public bool IsOpen => _dataSource != null;

        public abstract void CreateSchema();

        /// <summary>
        /// Refuses while a lease is set in this flow, because disposing the data source would pull
        /// the connection out from under the transaction. Clearing _dataSource lets a later
        /// OpenConnection run in full instead of returning early.
        /// </summary>
        internal void ResetConnectionForTests()
        {
            if (ActiveLease.Value != null)
            {
                throw new InvalidOperationException("Cannot reset the catalogue connection while a transaction is active.");
            }

            _dataSource?.Dispose();
            _dataSource = null;
        }

        /// <summary>
        /// Inside a transaction this reports the server process of the leased connection. Otherwise
        /// it reports the process of a connection opened just for this query.
        /// </summary>
        internal long QueryBackendProcessId()
        {
            var pid = ExecuteScalarLong("SELECT pg_backend_pid();", new List<NpgsqlParameter>());

            if (pid == null)
            {
                throw new InvalidOperationException("pg_backend_pid returned null.");
            }

            return pid.Value;
        }

        /// <summary>
        /// Opens a dedicated connection and transaction and stores them as this flow's lease, so
        /// every later helper call in the same flow runs inside that transaction. Only one lease
        /// per flow is allowed.
        /// </summary>
        public CatalogueTransaction BeginTransaction()
        {
            if (_dataSource == null)
            {
                throw new InvalidOperationException("Database is not open.");
            }

            if (ActiveLease.Value != null)
            {
                throw new InvalidOperationException("Nested catalogue transactions are not supported.");
            }

            // The connection is not disposed here; ReleaseTransactionLease disposes it when the
            // lease ends.
            var connection = _dataSource.CreateConnection();
            connection.Open();
            var transaction = connection.BeginTransaction();
            ActiveLease.Value = new ConnectionLease(connection, transaction);

            return new CatalogueTransaction(this, transaction);
        }

        /// <summary>
        /// The lock key is made from only the first 8 bytes of the Guid's byte form, split into two
        /// Int32 values, so Guids that share those bytes share one lock. pg_advisory_xact_lock
        /// holds the lock until the current transaction ends. Outside BeginTransaction that
        /// transaction is the single statement, so the lock is released at once.
        /// </summary>
        public void AcquireSubscriptionAdvisoryLock(Guid idSubscription)
        {
            var idBytes = idSubscription.ToByteArray();
            var key1 = BitConverter.ToInt32(idBytes, 0);
            var key2 = BitConverter.ToInt32(idBytes, 4);

            ExecuteNonQuery("SELECT pg_advisory_xact_lock(@Key1, @Key2);", new List<NpgsqlParameter>
            {
                new NpgsqlParameter("@Key1", key1),
                new NpgsqlParameter("@Key2", key2)
            });
        }

        /// <summary>
        /// Returns at once if a data source already exists, including one left behind after
        /// CreateSchema threw. Steps run in order: apply migrations, create the data source, call
        /// the OnConnected hook, then run CreateSchema on one leased connection.
        /// </summary>
        public virtual void OpenConnection(string connectionString)
        {
            if (_dataSource != null)
            {
                return;
            }

            CatalogueMigrator.ApplyMigrations(connectionString);
            _dataSource = NpgsqlDataSource.Create(connectionString);
            OnConnected();

            using var connection = _dataSource.CreateConnection();
            connection.Open();
            // The lease has no transaction, so all of CreateSchema's helper calls share one
            // connection and each statement commits on its own. The finally block clears the lease
            // before the using statement disposes the connection.
            ActiveLease.Value = new ConnectionLease(connection, null);

            try
            {
                CreateSchema();
            }
            finally
            {
                ActiveLease.Value = null;
            }
        }

        /// <summary>
        /// Clears the lease before disposing the connection, so later calls in this flow open their
        /// own connections. Does nothing when no lease is set.
        /// </summary>
        internal void ReleaseTransactionLease()
        {
            var lease = ActiveLease.Value;
            ActiveLease.Value = null;

            lease?.Connection.Dispose();
        }

        /// <summary>
        /// Hook that runs after the data source exists but before CreateSchema; it does nothing by
        /// default.
        /// </summary>
        protected virtual void OnConnected()
        {
        }

        private string? GetSchemaOption(string key)
        {
            return ExecuteScalarString("SELECT value FROM schema_option WHERE key = @Key;", new List<NpgsqlParameter>
            {
                new NpgsqlParameter("@Key", key)
            });
        }

        /// <summary>
        /// For section "Core" this reads key "SchemaVersion-Core". A missing row gives -1, and text
        /// that is not a number makes int.Parse throw.
        /// </summary>
        internal int GetSchemaVersion(string schemaSection)
        {
            var version = GetSchemaOption($"SchemaVersion-{schemaSection}");

            return version != null ? int.Parse(version) : -1;
        }

        /// <summary>
        /// Upserts on key, so the first call inserts the row and later calls overwrite its value.
        /// </summary>
        internal void SetSchemaVersion(string schemaSection, int version)
        {
            ExecuteNonQuery(@"
INSERT INTO schema_option (key, value)
VALUES (@Key, @Value)
ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value;", new List<NpgsqlParameter>
            {
                new NpgsqlParameter("@Key", $"SchemaVersion-{schemaSection}"),
                new NpgsqlParameter("@Value", version.ToString())
            });
        }

        internal int ExecuteNonQuery(string query)
        {
            return ExecuteNonQuery(query, null);
        }

        /// <summary>
        /// Returns the number of affected rows as reported by Npgsql.
        /// </summary>
        internal int ExecuteNonQuery(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                using var command = CreateCommand(query, connection, transaction, parameters);

                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Returns null both when there is no row and when the value is SQL NULL. Otherwise
        /// Convert.ToInt64 widens the value, for example an int pid of 4711 to 4711L.
        /// </summary>
        internal long? ExecuteScalarLong(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                using var command = CreateCommand(query, connection, transaction, parameters);
                var result = command.ExecuteScalar();

                if (result == null || result == DBNull.Value)
                {
                    return (long?)null;
                }

                return Convert.ToInt64(result);
            });
        }

        internal string? ExecuteScalarString(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                using var command = CreateCommand(query, connection, transaction, parameters);
                var result = command.ExecuteScalar();

                if (result == null || result == DBNull.Value)
                {
                    return null;
                }

                return Convert.ToString(result);
            });
        }

        /// <summary>
        /// Accepts a native uuid value, or text that Guid.Parse can read.
        /// </summary>
        internal Guid? ExecuteScalarGuid(string query, List<NpgsqlParameter>? parameters)
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                using var command = CreateCommand(query, connection, transaction, parameters);
                var result = command.ExecuteScalar();

                if (result == null || result == DBNull.Value)
                {
                    return (Guid?)null;
                }

                return result is Guid guid ? guid : Guid.Parse(result.ToString()!);
            });
        }

        internal List<T> ExecuteDataTable<T>(string query) where T : new()
        {
            return ExecuteDataTable<T>(query, null);
        }

        /// <summary>
        /// Maps each row to a new T. The reader is read to the end inside the callback, before any
        /// short-lived connection is disposed.
        /// </summary>
        internal List<T> ExecuteDataTable<T>(string query, List<NpgsqlParameter>? parameters) where T : new()
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                var listData = new List<T>();
                using var command = CreateCommand(query, connection, transaction, parameters);
                using var reader = command.ExecuteReader(CommandBehavior.Default);

                while (reader.Read())
                {
                    listData.Add(DataReaderToObject<T>(reader));
                }

                return listData;
            });
        }

        /// <summary>
        /// Maps only the first row and ignores the rest. With no rows it returns default, which is
        /// null for reference types.
        /// </summary>
        internal T? ExecuteDataRow<T>(string query, List<NpgsqlParameter>? parameters) where T : new()
        {
            return ExecuteOnConnection((connection, transaction) =>
            {
                using var command = CreateCommand(query, connection, transaction, parameters);
                using var reader = command.ExecuteReader(CommandBehavior.Default);

                return reader.Read() ? DataReaderToObject<T>(reader) : default;
            });
        }

        /// <summary>
        /// The central dispatch for all helpers. It throws when the database is not open, uses the
        /// leased connection and transaction when one exists, and otherwise opens a connection that
        /// is disposed when this method returns.
        /// </summary>
        private T ExecuteOnConnection<T>(Func<NpgsqlConnection, NpgsqlTransaction?, T> action)
        {
            if (_dataSource == null)
            {
                throw new InvalidOperationException("Database is not open.");
            }

            var lease = ActiveLease.Value;

            if (lease != null)
            {
                return action(lease.Connection, lease.Transaction);
            }

            using var connection = _dataSource.CreateConnection();
            connection.Open();

            return action(connection, null);
        }

        private static NpgsqlCommand CreateCommand(string query, NpgsqlConnection connection, NpgsqlTransaction? transaction, List<NpgsqlParameter>? parameters)
        {
            var command = new NpgsqlCommand(query, connection, transaction);

            if (parameters != null)
            {
                AddParameters(command, parameters);
            }

            return command;
        }

        /// <summary>
        /// Changes the caller's parameter objects in place: a null value becomes DBNull, and a
        /// DateTime value is truncated to milliseconds.
        /// </summary>
        private static void AddParameters(NpgsqlCommand command, List<NpgsqlParameter> parameters)
        {
            foreach (var param in parameters)
            {
                if (param.Value == null)
                {
                    param.Value = DBNull.Value;
                }
                else if (param.Value is DateTime dateTime)
                {
                    param.Value = TruncateToMilliseconds(dateTime);
                }

                command.Parameters.Add(param);
            }
        }

        /// <summary>
        /// Integer division drops the sub-millisecond ticks; for example, 12,345,678 ticks / 10,000
        /// = 1,234, and 1,234 * 10,000 = 12,340,000. Unspecified kind is relabelled Utc, while
        /// Local and Utc are kept.
        /// </summary>
        private static DateTime TruncateToMilliseconds(DateTime value)
        {
            var kind = value.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : value.Kind;

            return new DateTime(value.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, kind);
        }

        /// <summary>
        /// Relabels the ticks as Utc without converting them, then truncates to milliseconds. A
        /// value read as 10:00 Local comes back as 10:00 Utc.
        /// </summary>
        internal static DateTime NormalizeDateTimeForStorage(DateTime value)
        {
            return TruncateToMilliseconds(new DateTime(value.Ticks, DateTimeKind.Utc));
        }

        /// <summary>
        /// For each column it finds the matching property and skips unknown or read-only ones. An
        /// SQL NULL is written only to reference or Nullable properties; other value types keep
        /// their default. Non-blank string values are first tried as JSON for properties that are
        /// not strings, so text "42" fills an int property. On a JsonException the value falls
        /// through to the type-based conversion below.
        /// </summary>
        internal static T DataReaderToObject<T>(IDataReader reader) where T : new()
        {
            var result = new T();
            var objType = typeof(T);

            for (var i = 0; i < reader.FieldCount; i++)
            {
                var columnName = reader.GetName(i);
                var prop = ResolveProperty(objType, columnName);

                if (prop == null || !prop.CanWrite)
                {
                    continue;
                }

                if (reader.IsDBNull(i))
                {
                    if (!prop.PropertyType.IsValueType || Nullable.GetUnderlyingType(prop.PropertyType) != null)
                    {
                        prop.SetValue(result, null);
                    }

                    continue;
                }

                var columnValue = reader.GetValue(i);

                if (columnValue is string jsonText
                    && !string.IsNullOrWhiteSpace(jsonText)
                    && prop.PropertyType != typeof(string))
                {
                    try
                    {
                        var deserialized = JsonSerializer.Deserialize(jsonText, prop.PropertyType);

                        prop.SetValue(result, deserialized);

                        continue;
                    }
                    catch (JsonException)
                    {
                    }
                }

                // Nullable properties are unwrapped, so int? is handled by the same TypeCode
                // branch as int.
                var fieldType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                var typeCode = Type.GetTypeCode(fieldType);

                switch (typeCode)
                {
                    // Guid columns are assigned directly or parsed from text. Other structs take
                    // the raw value. Properties of class type get no assignment in this branch.
                    case TypeCode.Object:
                        if (prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?))
                        {
                            if (columnValue is Guid guidValue)
                            {
                                prop.SetValue(result, guidValue);
                            }
                            else if (columnValue != null)
                            {
                                prop.SetValue(result, Guid.Parse(columnValue.ToString()!));
                            }
                        }
                        else if (prop.PropertyType == typeof(DateTime?) || prop.PropertyType == typeof(DateTime))
                        {
                            if (columnValue is DateTime dt)
                            {
                                prop.SetValue(result, NormalizeDateTimeForStorage(dt));
                            }
                            else if (columnValue != null)
                            {
                                prop.SetValue(result, NormalizeDateTimeForStorage(DateTime.Parse(columnValue.ToString()!)));
                            }
                        }
                        else if (prop.PropertyType.BaseType == typeof(ValueType))
                        {
                            prop.SetValue(result, columnValue);
                        }

                        break;
                    // Enums also land here, since their TypeCode is that of the underlying integer
                    // type. Enum.ToObject turns 2 into the member with value 2, and ChangeType
                    // narrows a long of 5 to an int.
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                        if (prop.PropertyType.IsEnum)
                        {
                            if (columnValue != null)
                            {
                                prop.SetValue(result, Enum.ToObject(prop.PropertyType, columnValue));
                            }
                        }
                        else if (columnValue != null)
                        {
                            prop.SetValue(result, Convert.ChangeType(columnValue, fieldType));
                        }

                        break;
                    // DateTime values are normalized as in NormalizeDateTimeForStorage. All other
                    // types, such as string, bool and decimal, are assigned raw, so the column
                    // type must match the property type or SetValue throws.
                    default:
                        if (typeCode == TypeCode.DateTime)
                        {
                            if (columnValue is DateTime dateValue)
                            {
                                prop.SetValue(result, NormalizeDateTimeForStorage(dateValue));
                            }
                            else if (columnValue != null)
                            {
                                prop.SetValue(result, NormalizeDateTimeForStorage(DateTime.Parse(columnValue.ToString()!)));
                            }
                        }
                        else if (columnValue == null && !prop.PropertyType.IsValueType)
                        {
                            prop.SetValue(result, null);
                        }
                        else
                        {
                            prop.SetValue(result, columnValue);
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Tries the column name first, ignoring case, so "id" finds Id. It then tries the
        /// PascalCase form, so "id_product" finds IdProduct.
        /// </summary>
        private static PropertyInfo? ResolveProperty(Type objType, string columnName)
        {
            var direct = objType.GetProperty(columnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (direct != null)
            {
                return direct;
            }

            var pascal = ToPascalCaseFromSnake(columnName);

            return objType.GetProperty(pascal, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// Names without an underscore come back unchanged. Otherwise each part's first letter is
        /// uppercased and empty parts are dropped, so "sort__order" becomes "SortOrder".
        /// </summary>
        private static string ToPascalCaseFromSnake(string name)
        {
            if (!name.Contains('_'))
            {
                return name;
            }

            return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(part =>
                {
                    var chars = part.ToCharArray();
                    chars[0] = char.ToUpperInvariant(chars[0]);
                    return new string(chars);
                }));
        }

        /// <summary>
        /// The Transaction is null only for the lease used during schema creation.
        /// </summary>
        private sealed record ConnectionLease(NpgsqlConnection Connection, NpgsqlTransaction? Transaction);
    }
}
