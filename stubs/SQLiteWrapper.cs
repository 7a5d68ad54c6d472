// Replacement for ZalriLio.SQLiteWrapper, SQL Prompt's thin layer over SQLite: only the members TabHistory
// calls, handing on to Mono.Data.Sqlite (which uses the system's libsqlite3).
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace ZalriLio.SQLiteWrapper
{
    public sealed class SQLiteConnectionWrapper : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SQLiteConnectionWrapper(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
        }

        /// <summary>
        /// Seconds a command waits for a locked database.
        /// </summary>
        public int DefaultTimeout
        {
            get => _connection.DefaultTimeout;
            set => _connection.DefaultTimeout = value;
        }

        public void Open()
        {
            _connection.Open();
        }

        public IDbTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }

        public IDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return _connection.BeginTransaction(isolationLevel);
        }

        public SQLiteCommandWrapper CreateCommand()
        {
            return new SQLiteCommandWrapper(_connection.CreateCommand());
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public sealed class SQLiteCommandWrapper : IDisposable
    {
        private readonly SqliteCommand _command;

        internal SQLiteCommandWrapper(SqliteCommand command)
        {
            _command = command;
            Parameters = new SQLiteParameterCollectionWrapper(command.Parameters);
        }

        public string CommandText
        {
            get => _command.CommandText;
            set => _command.CommandText = value;
        }

        public SQLiteParameterCollectionWrapper Parameters { get; }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return _command.ExecuteScalar();
        }

        public IDataReader ExecuteReader()
        {
            return _command.ExecuteReader();
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }

    public sealed class SQLiteParameterCollectionWrapper
    {
        private readonly SqliteParameterCollection _parameters;

        internal SQLiteParameterCollectionWrapper(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public IDataParameter Add(string name, DbType type)
        {
            return _parameters.Add(name, type);
        }

        public void Add(SQLiteParameterWrapper parameter)
        {
            _parameters.Add(parameter.Parameter);
        }

        public void Clear()
        {
            _parameters.Clear();
        }
    }

    public sealed class SQLiteParameterWrapper
    {
        public SQLiteParameterWrapper(string name, object value)
        {
            Parameter = new SqliteParameter(name, value);
        }

        internal SqliteParameter Parameter { get; }
    }
}
