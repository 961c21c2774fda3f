/*
 * Rewrites SQL written in SQLite form for the other engines. It puts engine-specific quotes around
 * every word that matches a known table, column or report name, and it turns a trailing "LIMIT
 * 1000" into SQL Server's TOP. String literals and parameter names are copied unchanged.
 */
namespace LegalDesk.Core;

internal static class DatabaseSql
{
    /// <summary>
    /// Doubles any embedded quote character. For example, a"b becomes "a""b", and for MySQL a`b
    /// becomes `a``b`.
    /// </summary>
    internal static string Quote(DatabaseProvider provider, string identifier) =>
        provider == DatabaseProvider.MySql ? "`" + identifier.Replace("`", "``") + "`"
            : "\"" + identifier.Replace("\"", "\"\"") + "\"";
    internal static string Adapt(string sql, DatabaseProvider provider) {
        if (provider == DatabaseProvider.SQLite) return sql;
        // Matches only the exact suffix " LIMIT 1000", cuts its 11 characters, and replaces every
        // "SELECT *" in the text, including those in subqueries.
        if (provider == DatabaseProvider.SqlServer && sql.EndsWith(" LIMIT 1000", StringComparison.Ordinal))
            sql = sql.Replace("SELECT *", "SELECT TOP (1000) *")[..^11];
        var result = new System.Text.StringBuilder();
        for (var i = 0; i < sql.Length;) {
            var c = sql[i];
            // Copies a quoted run as it is. A doubled quote, as in 'it''s', stays inside the run
            // rather than ending it.
            if (c is '\'' or '"' or '`') {
                var quote = c; result.Append(c); i++;
                while (i < sql.Length) { var k = sql[i++]; result.Append(k);
                    if (k == quote) { if (i < sql.Length && sql[i] == quote) result.Append(sql[i++]); else break; }
                }
            } else if (char.IsLetter(c) || c == '_' || c == '@') {
                var start = i++; while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                var word = sql[start..i]; result.Append(Identifiers.Contains(word) ? Quote(provider, word) : word);
            } else result.Append(sql[i++]);
        }
        return result.ToString();
    }
    /// <summary>
    /// Built once, when the type is first used, from the catalog modules, their fields and the
    /// fixed table and report column names.
    /// </summary>
    static readonly HashSet<string> Identifiers = new(Catalog.Modules.Select(m => m.Key)
        .Concat(Catalog.Modules.SelectMany(m => m.Fields.Select(f => f.Key)))
        .Concat(["users", "settings", "documents", "audit", "id", "username", "password", "role", "active",
            "key", "value", "version", "file", "sha256", "created", "at", "actor", "action", "record",
            "Clients", "Active_cases", "Upcoming_hearings", "Overdue_tasks", "Outstanding_INR", "Received_INR", "Expenses_INR"]), StringComparer.Ordinal);
}
