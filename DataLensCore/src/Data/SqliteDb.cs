/*
 * Runs SQL with positional '?' arguments over one open SQLite connection and returns query rows as
 * Row objects. Exec, Query and Transaction share one lock, and each Exec or Query rewrites the
 * placeholders, binds the arguments in order, then executes.
 */
using Microsoft.Data.Sqlite;

namespace DataLens.Core.Data;

/// <summary>
/// Column values of one result row, looked up by name without regard to case.
/// </summary>
public sealed class Row
{
    /// <summary>
    /// Missing keys, nulls and non-numeric values give 0; a double is truncated toward zero, so 2.9
    /// gives 2.
    /// </summary>
    public long Int(string k) => _v.TryGetValue(k, out var v) ? v is long l ? l : v is double d ? (long)d : 0 : 0;
    public double Dbl(string k) => _v.TryGetValue(k, out var v) ? v is long l ? l : v is double d ? d : 0 : 0;
    public string Str(string k) => _v.TryGetValue(k, out var v) ? v as string ?? "" : "";
    internal void Set(string k, object? v) => _v[k] = v;
    private readonly Dictionary<string, object?> _v = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Thin sqlite3 wrapper — sql uses '?' placeholders.
/// Serialized with a lock so concurrent collector writes + browse reads are safe.
/// </summary>
public sealed class SqliteDb : IDisposable
{
    private readonly SqliteConnection _c;
    private readonly object _lock = new();

    public SqliteDb(string path)
    {
        _c = new SqliteConnection(path == ":memory:" ? "Data Source=:memory:" : "Data Source=" + path);
        _c.Open();
    }

    private static void Bind(SqliteCommand cmd, object?[] p)
    {
        // Rewrite turns each '?' into '$0','$1',... so parameters are bound by those names.
        for (int k = 0; k < p.Length; k++)
            cmd.Parameters.AddWithValue("$" + k, p[k] ?? DBNull.Value);
    }

    private static string Rewrite(string sql)
    {
        var sb = new System.Text.StringBuilder();
        int n = 0;
        foreach (char ch in sql)
        {
            // Numbers the placeholders in order, so "a = ? AND b = ?" becomes "a = $0 AND b = $1".
            if (ch == '?') sb.Append('$').Append(n++);
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns false on a SQLite error instead of throwing; other exceptions still propagate.
    /// </summary>
    public bool Exec(string sql, params object?[] p)
    {
        lock (_lock)
        {
            try
            {
                using var cmd = _c.CreateCommand();
                cmd.CommandText = Rewrite(sql);
                Bind(cmd, p);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqliteException) { return false; }
        }
    }

    public List<Row> Query(string sql, params object?[] p)
    {
        lock (_lock)
        {
            var rows = new List<Row>();
            using var cmd = _c.CreateCommand();
            cmd.CommandText = Rewrite(sql);
            Bind(cmd, p);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new Row();
                for (int i = 0; i < r.FieldCount; i++)
                    row.Set(r.GetName(i), r.IsDBNull(i) ? null : r.GetValue(i));
                rows.Add(row);
            }
            return rows;
        }
    }

    /// <summary>
    /// The lock is reentrant, so body may call Exec or Query on this instance; any exception rolls
    /// back and is rethrown.
    /// </summary>
    public void Transaction(Action body)
    {
        lock (_lock)
        {
            using var tx = _c.BeginTransaction();
            try { body(); tx.Commit(); }
            catch { tx.Rollback(); throw; }
        }
    }

    public void Dispose() => _c.Dispose();
}
