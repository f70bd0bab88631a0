/*
 * Keeps settings, monitor tasks and probe results in one SQLite file, opening a new connection for
 * each call. Public methods pass parameterised SQL to Query or Execute. ReplaceTasks is the
 * exception: it runs a transaction on its own connection. Results enter with reported = 0 and are
 * read newest-first for display or oldest-first for upload. MarkReported flags them once they have
 * been sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace CloudSentinel.Client.Data
{
    /// <summary>
    /// 本地 SQLite 数据库：设置、任务与检测结果
    /// </summary>
    public class LocalDatabase
    {
        private readonly string _connectionString;

        public LocalDatabase(string path = null)
        {
            path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudSentinel", "cloudsentinel.db");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            // IF NOT EXISTS lets any number of instances open the same file. Later reads and
            // unnamed VALUES inserts use column positions, so they depend on the column order
            // declared here.
            Execute(@"CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS tasks (id INTEGER PRIMARY KEY, name TEXT, url TEXT, interval_seconds INTEGER);
CREATE TABLE IF NOT EXISTS results (id INTEGER PRIMARY KEY AUTOINCREMENT, task_id INTEGER, url TEXT, status_code INTEGER,
    success INTEGER, elapsed_ms INTEGER, checked_at TEXT, error TEXT, reported INTEGER DEFAULT 0);");
        }

        public string GetSetting(string key)
        {
            // A missing key gives no row, so the result is null.
            return Query("SELECT value FROM settings WHERE key = $key", r => r.GetString(0), ("$key", key)).FirstOrDefault();
        }

        public void SetSetting(string key, string value)
        {
            // key is the primary key, so an existing value is overwritten rather than duplicated.
            Execute("INSERT OR REPLACE INTO settings VALUES ($key, $value)", ("$key", key), ("$value", value));
        }

        public List<MonitorTask> GetTasks()
        {
            // Column 4 is the newest checked_at among the task's results. It is NULL when the task
            // has none, which gives a null LastProbeAt.
            return Query("SELECT *, (SELECT MAX(checked_at) FROM results WHERE task_id = tasks.id) FROM tasks ORDER BY id", r => new MonitorTask
            {
                Id = r.GetInt64(0),
                Name = r[1] as string,
                Url = r.GetString(2),
                IntervalSeconds = r.GetInt32(3),
                LastProbeAt = r.IsDBNull(4) ? null : r.GetDateTimeOffset(4)
            });
        }

        public void ReplaceTasks(List<MonitorTask> tasks)
        {
            using var connection = Open();
            // If an insert throws, the transaction is disposed uncommitted and the old task list
            // stays. Rows in results are never deleted here.
            using var transaction = connection.BeginTransaction();
            Command(connection, "DELETE FROM tasks").ExecuteNonQuery();
            foreach (var task in tasks)
            {
                Command(connection, "INSERT INTO tasks VALUES ($id, $name, $url, $interval)",
                    ("$id", task.Id), ("$name", task.Name), ("$url", task.Url), ("$interval", task.IntervalSeconds)).ExecuteNonQuery();
            }
            transaction.Commit();
        }

        public void AddResult(ProbeResult result)
        {
            // NULL lets AUTOINCREMENT give each row a higher id than every row before it, which
            // MarkReported relies on. Times are stored in UTC so all rows share one offset.
            Execute("INSERT INTO results VALUES (NULL, $task, $url, $status, $success, $elapsed, $at, $error, 0)",
                ("$task", result.TaskId), ("$url", result.Url), ("$status", result.StatusCode), ("$success", result.Success),
                ("$elapsed", result.ElapsedMs), ("$at", result.CheckedAt.ToUniversalTime()), ("$error", result.Error));
        }

        public List<ProbeResult> GetLatestResults(int count)
        {
            return QueryResults("ORDER BY id DESC LIMIT $count", ("$count", count));
        }

        public List<ProbeResult> GetUnreportedResults()
        {
            // Oldest first, so the last item has the highest id, which ReportService passes to
            // MarkReported.
            return QueryResults("WHERE reported = 0 ORDER BY id");
        }

        /// <summary>
        /// 编号递增：不大于 lastId 的就是已发送的结果
        /// </summary>
        public void MarkReported(long lastId)
        {
            // Example: rows 5 to 7 were sent, so MarkReported(7) flags them and any older row.
            Execute("UPDATE results SET reported = 1 WHERE id <= $id", ("$id", lastId));
        }

        private List<ProbeResult> QueryResults(string where, params (string, object)[] parameters)
        {
            return Query("SELECT * FROM results " + where, r => new ProbeResult
            {
                Id = r.GetInt64(0),
                TaskId = r.IsDBNull(1) ? null : r.GetInt64(1),
                Url = r.GetString(2),
                StatusCode = r.IsDBNull(3) ? null : r.GetInt32(3),
                Success = r.GetBoolean(4),
                ElapsedMs = r.GetInt64(5),
                CheckedAt = r.GetDateTimeOffset(6),
                Error = r[7] as string
            }, parameters);
        }

        /// <summary>
        /// Rows are read into a list before the reader and connection are disposed.
        /// </summary>
        private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object)[] parameters)
        {
            using var connection = Open();
            using var reader = Command(connection, sql, parameters).ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }
            return rows;
        }

        private void Execute(string sql, params (string, object)[] parameters)
        {
            // Statements that return no rows reuse the reader path, and the lambda discards any
            // row.
            Query<object>(sql, r => null, parameters);
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                // Nulls are bound as DBNull.Value, so fields such as Name, StatusCode or Error
                // become SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }
    }
}
