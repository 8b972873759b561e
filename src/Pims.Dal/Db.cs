/*
 * Handles the SQLite access. SqlBuilder collects SQL text and named parameters and turns them into
 * commands, queries and executions on a given connection and transaction. DbUtils owns one
 * connection with its transaction and the user id it writes for; for a scalar it opens a
 * short-lived connection when none is open. Binaries stores, reads and copies contents in the
 * Binaries table, keyed by the id as text and the variant as a number. ItemIdMap and
 * TableQueryStats carry the results of Table.Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using Renraro.Model.Binaries;

namespace Pims.Dal
{
    public enum SecurityHandling { Bypassed }

    // SQL text with its parameters.
    public class SqlBuilder
    {
        private readonly StringBuilder _sql;
        /// <summary>
        /// Dictionary.Add throws on a duplicate name, which is why ParamList derives its names from
        /// the current count.
        /// </summary>
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public SqlBuilder(string sql)
        {
            _sql = new StringBuilder(sql);
        }

        public SqlBuilder Append(string sql)
        {
            _sql.Append(sql);
            return this;
        }

        public SqlBuilder Param(string name, object value)
        {
            // A null value is stored as DBNull.Value so that the parameter binds SQL NULL.
            _parameters.Add(name, value ?? DBNull.Value);
            return this;
        }

        // Adds a parameter per value and returns their names, comma-separated, for an IN list.
        public string ParamList(string prefix, IEnumerable values)
        {
            // Each name is the prefix plus the current parameter count. Example: after two
            // parameters, ParamList("@f", new[] { 4, 7 }) adds @f_2 and @f_3 and returns "@f_2,
            // @f_3". ToList forces all parameters to be added before the names are joined.
            return string.Join(", ", values.Cast<object>().Select(value =>
            {
                string name = $"{prefix}_{_parameters.Count}";
                Param(name, value);
                return name;
            }).ToList());
        }

        // Without a timeout the command takes its connection's default (DbUtils sets it to its own).
        public SqliteCommand CreateCommand(IDbConnection connection, IDbTransaction trans, int? commandTimeout = null)
        {
            // The casts require a SqliteConnection and a SqliteTransaction; a null transaction
            // stays null.
            var command = ((SqliteConnection)connection).CreateCommand();
            (command.CommandText, command.Transaction) = (_sql.ToString(), (SqliteTransaction)trans);
            command.CommandTimeout = commandTimeout ?? command.CommandTimeout;
            foreach (var parameter in _parameters)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command;
        }

        /// <summary>
        /// Reads every row into a list before the reader is disposed. The map is called once per
        /// row with the reader as the record, so it must copy what it needs instead of keeping the
        /// record.
        /// </summary>
        public List<T> Query<T>(IDbConnection connection, IDbTransaction trans, Func<IDataRecord, T> map)
        {
            using (var command = CreateCommand(connection, trans))
            using (var reader = command.ExecuteReader())
            {
                var result = new List<T>();
                while (reader.Read())
                    result.Add(map(reader));
                return result;
            }
        }

        /// <summary>
        /// Runs on the transaction's own connection and returns the number of rows affected.
        /// </summary>
        public int Execute(IDbTransaction trans)
        {
            using (var command = CreateCommand(trans.Connection, trans))
                return command.ExecuteNonQuery();
        }
    }

    public interface IDbUtils
    {
        object ExecuteScalar(SqlBuilder sql);
    }

    // A connection to the database the connection string settings name when it opens, and its transaction.
    public class DbUtils : IDbUtils, IDisposable
    {
        private readonly ConnectionStringSettings _connectionStringSettings;
        private readonly int _commandTimeout;
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public DbUtils(ConnectionStringSettings connectionStringSettings, int commandTimeout)
        {
            _connectionStringSettings = connectionStringSettings;
            _commandTimeout = commandTimeout;
        }

        // The user the transaction writes for.
        public int UserId { get; private set; }

        public static SqliteConnection Connect(ConnectionStringSettings connectionStringSettings)
        {
            var connection = new SqliteConnection(connectionStringSettings.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Disposes any earlier connection, opens a new one, and begins a transaction at the given
        /// level. It also records the user that Table.Update writes into ModifiedBy.
        /// </summary>
        public IDbTransaction OpenConnection(IsolationLevel level, int userId)
        {
            UserId = userId;
            _connection?.Dispose();
            _connection = connect();
            return _transaction = _connection.BeginTransaction(level);
        }

        // On the open connection and its transaction, or else on a connection opened for the command alone.
        public object ExecuteScalar(SqlBuilder sql)
        {
            // A connection that was closed, or never opened, counts as not open, so a fresh
            // connection is used and disposed again afterwards.
            bool wasOpen = _connection?.State == ConnectionState.Open;
            var connection = wasOpen ? _connection : connect();
            try
            {
                // The transaction is passed only while it still reports a connection; otherwise
                // the command runs without one.
                using (var command = sql.CreateCommand(connection, _transaction?.Connection != null ? _transaction : null))
                    return command.ExecuteScalar();
            }
            finally
            {
                if (!wasOpen)
                    connection.Dispose();
            }
        }

        /// <summary>
        /// Closes but keeps the object, so a later ExecuteScalar opens its own connection and a
        /// later OpenConnection replaces this one.
        /// </summary>
        public void CloseConnection() => _connection?.Close();

        public void Dispose() => _connection?.Dispose();

        private SqliteConnection connect()
        {
            var connection = Connect(_connectionStringSettings);
            // Commands created later on this connection take this timeout unless they are given
            // their own.
            connection.DefaultTimeout = _commandTimeout;
            return connection;
        }
    }

    public interface IBinaries
    {
        void Store(Guid binaryId, BinaryVariantState variant, byte[] content, IDbTransaction trans);
        // Null when there is no such binary.
        byte[] Get(Guid binaryId, BinaryVariantState variant);
        Task CopyAsync(Guid sourceBinaryId, BinaryVariantState variant, Guid destinationBinaryId, IDbTransaction trans,
            int commandTimeout, CancellationToken cancellationToken);
    }

    // Binary contents by id and variant.
    public class Binaries : IBinaries
    {
        private readonly ISesInfo _sesInfo;

        public Binaries(ISesInfo sesInfo)
        {
            _sesInfo = sesInfo;
        }

        public void Store(Guid binaryId, BinaryVariantState variant, byte[] content, IDbTransaction trans)
        {
            // INSERT OR REPLACE overwrites the content when the same id and variant are stored
            // again.
            new SqlBuilder("INSERT OR REPLACE INTO Binaries (Id, Variant, Content) VALUES (@id, @variant, @content)")
                .Param("@id", binaryId.ToString()).Param("@variant", (int)variant).Param("@content", content).Execute(trans);
        }

        public byte[] Get(Guid binaryId, BinaryVariantState variant)
        {
            // Opens its own connection outside any transaction, and returns null when there is no
            // row.
            using (var connection = DbUtils.Connect(_sesInfo.ConnectionStringSettings))
                return new SqlBuilder("SELECT Content FROM Binaries WHERE Id = @id AND Variant = @variant").Param("@id", binaryId.ToString())
                    .Param("@variant", (int)variant).Query(connection, null, r => (byte[])r.GetValue(0)).SingleOrDefault();
        }

        public async Task CopyAsync(Guid sourceBinaryId, BinaryVariantState variant, Guid destinationBinaryId, IDbTransaction trans,
            int commandTimeout, CancellationToken cancellationToken)
        {
            // Copies inside the caller's transaction in one statement; an existing destination
            // with the same variant is overwritten.
            using (var command = new SqlBuilder("INSERT OR REPLACE INTO Binaries (Id, Variant, Content) " +
                           "SELECT @destination, Variant, Content FROM Binaries WHERE Id = @source AND Variant = @variant")
                       .Param("@destination", destinationBinaryId.ToString()).Param("@source", sourceBinaryId.ToString()).Param("@variant", (int)variant)
                       .CreateCommand(trans.Connection, trans, commandTimeout))
            {
                // A count of zero means no source row matched, so nothing was copied.
                if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
                    throw new InvalidOperationException($"There is no binary {sourceBinaryId} ({variant}) to copy.");
            }
        }
    }
}

namespace Pims.Dal.Stats
{
    public class TableQueryStats
    {
        public int ItemsInserted, ItemsUpdated, ValuesInserted, ValuesDeleted;
    }
}

namespace Pims.Dal.Update
{
    // The database ids ITable.Update gave inserted rows, by their temporary ids, in insert order.
    public class ItemIdMap : Dictionary<int, int>
    {
        /// <summary>
        /// Null for a temporary id that Update did not insert.
        /// </summary>
        public int? GetResolvedId(int temporaryId) => TryGetValue(temporaryId, out int id) ? id : null;

        public List<int> GetResolvedIds() => Values.ToList();
    }
}
