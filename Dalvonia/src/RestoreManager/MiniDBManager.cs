/*
 * Writes snapshot records into one SQLite table, BackupSnapshot, keyed by hash. CreateDB opens a
 * short-lived connection just to create the table, while ConnectDB opens the long-lived
 * _connection that the transaction and insert methods share. The expected order is ConnectDB,
 * BeginTransaction and InitInsert, then InsertInDB per item, then DeInitInsert, EndTransaction and
 * DisconnectDB. InitInsert builds one prepared command whose parameter objects live in fields and
 * are refilled for each row, and most methods report failure as false instead of throwing.
 */
using System.Data.SQLite;
using GenieLog;
using System;
using System.Data.Common;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    internal class MiniDBManager
    {
        private readonly string _dbPath;
        private SQLiteConnection _connection;
        private SQLiteParameter _idParam;
        private SQLiteParameter _dateParam;
        private SQLiteParameter _sizeParam;
        private SQLiteParameter _flagsParam;
        private SQLiteParameter _pathParam;
        private SQLiteCommand _insertCommand;

        public MiniDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// One table row; Hash is the primary key, so two items with the same Hash end up as a
        /// single row.
        /// </summary>
        public struct DBItem
        {
            public String Hash;
            public DateTime ModDate;
            public UInt64 Size;
            public String Path;
            public Int64 Flags;
        }

        /// <summary>
        /// Returns false for a null or empty path without touching the disk; IF NOT EXISTS lets
        /// repeat calls on the same file succeed without altering an existing table.
        /// </summary>
        public bool CreateDB()
        {
            if (String.IsNullOrEmpty(_dbPath))
            {
                return false;
            }
            // Tracks whether Open succeeded so the failure path closes only a connection that was
            // actually opened.
            bool connected = false;
            DbConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.Add("Data Source", _dbPath);
            SQLiteConnection conn = new SQLiteConnection(builder.ConnectionString);
            try
            {
                conn.Open();
                connected = true;

                DbCommand com = new SQLiteCommand(conn);
                com.CommandText = "CREATE TABLE IF NOT EXISTS " +
                    "BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)";
                com.ExecuteNonQuery();

                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, LogActionStatus.ActionFailure,
                                                    LogActionType.GeneralInfo);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.ActionFailure,
                                                    LogActionType.GeneralInfo);
            }

            if (connected)
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// On failure _connection can still hold the unopened connection object, and the methods
        /// that use it will then fail and return false.
        /// </summary>
        public bool ConnectDB()
        {
            try
            {
                SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
                    { { "Data Source", _dbPath } };
                _connection = new SQLiteConnection(builder.ConnectionString);
                _connection.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool DisconnectDB()
        {
            // Called before ConnectDB, the null field throws a NullReferenceException, which is
            // caught and reported as false.
            try
            {
                _connection.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool BeginTransaction()
        {
            try
            {
                // In SQLite a plain BEGIN fails while a transaction is already open, so a second
                // BeginTransaction without EndTransaction returns false.
                SQLiteCommand command = new SQLiteCommand("BEGIN", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool EndTransaction()
        {
            try
            {
                // END is SQLite's synonym for COMMIT, so this commits every insert made since
                // BeginTransaction.
                SQLiteCommand command = new SQLiteCommand("END", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The VALUES list names no columns, so the parameters bind by position to hash, moddate,
        /// size, ItemPath and flags in the table's column order. Needs an open _connection; it
        /// returns true whenever it returns at all, and exceptions are not caught here.
        /// </summary>
        public bool InitInsert()
        {
            _insertCommand = new SQLiteCommand(
                "insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

            _idParam = _insertCommand.CreateParameter();
            _idParam.ParameterName = "@hash";
            _insertCommand.Parameters.Add(_idParam);

            _dateParam = _insertCommand.CreateParameter();
            _dateParam.ParameterName = "@moddate";
            _insertCommand.Parameters.Add(_dateParam);

            _sizeParam = _insertCommand.CreateParameter();
            _sizeParam.ParameterName = "@size";
            _insertCommand.Parameters.Add(_sizeParam);

            _pathParam = _insertCommand.CreateParameter();
            _pathParam.ParameterName = "@ItemPath";
            _insertCommand.Parameters.Add(_pathParam);

            _flagsParam = _insertCommand.CreateParameter();
            _flagsParam.ParameterName = "@flags";
            _insertCommand.Parameters.Add(_flagsParam);
            return true;
        }

        /// <summary>
        /// Disposes the prepared command; a failure, such as calling it before InitInsert, is
        /// ignored.
        /// </summary>
        public void DeInitInsert()
        {
            try
            {
                _insertCommand.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires InitInsert first, since otherwise the null parameter fields throw and the call
        /// returns false; "insert or replace" overwrites any existing row with the same hash.
        /// </summary>
        public bool InsertInDB(DBItem item)
        {
            try
            {
                _idParam.Value = item.Hash;
                // The date is bound as a UTC file time number although the column is declared
                // TEXT, so SQLite's TEXT affinity stores it as text. A date earlier than the file
                // time epoch, such as default(DateTime), makes ToFileTimeUtc throw, which is
                // logged and returns false.
                _dateParam.Value = item.ModDate.ToFileTimeUtc();
                _sizeParam.Value = item.Size;
                _pathParam.Value = item.Path;
                _flagsParam.Value = item.Flags;

                _insertCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.ActionFailure,
                                                    LogActionType.GeneralInfo);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.ActionFailure,
                                                    LogActionType.GeneralInfo);
            }
            return false;
        }
    }
}
