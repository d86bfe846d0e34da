// Part of the SQL Server stand-in: translates the T-SQL batches of the data-access code into
// PostgreSQL statements. Written from what that T-SQL uses, nothing more.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    public static class TSqlTranslator
    {
        private static readonly ConcurrentDictionary<string, List<PgStatement>> cache = new ConcurrentDictionary<string, List<PgStatement>>();
        private static readonly HashSet<string> statementWords = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "CREATE", "DROP" };
        private static readonly HashSet<string> clauseWords = new HashSet<string> { "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN", "ON", "WHERE", "GROUP", "ORDER" };
        private static readonly Regex plainWord = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>The batch's statements in PostgreSQL form.</summary>
        public static List<PgStatement> Translate(string tsql)
        {
            return cache.GetOrAdd(tsql, text => Split(Tokenize(text)).Select(Statement).ToList());
        }

        private static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                int start = i;
                char c = s[i];
                if (char.IsWhiteSpace(c))
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                else if (c == '\'')
                {
                    // A doubled quote stays inside the literal.
                    do i = s.IndexOf('\'', i + 1) + 1; while (i > 0 && i < s.Length && s[i] == '\'');
                }
                else if (c == '[' || c == '"')
                    i = s.IndexOf(c == '[' ? ']' : '"', i + 1) + 1;
                else if (IsWordChar(c))
                    while (i < s.Length && IsWordChar(s[i])) i++;
                else
                    i++;
                if (i <= start) i = s.Length;
                tokens.Add(s.Substring(start, Math.Min(i, s.Length) - start));
            }
            return tokens;
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        private static bool IsSpace(string token) => token.Length == 0 || char.IsWhiteSpace(token[0]);

        private static string Upper(string token) => token.ToUpperInvariant();

        private static int NextSig(List<string> t, int i)
        {
            do i++; while (i < t.Count && IsSpace(t[i]));
            return i;
        }

        private static int PrevSig(List<string> t, int i)
        {
            do i--; while (i >= 0 && IsSpace(t[i]));
            return i;
        }

        private static bool IsString(List<string> t, int i) => i >= 0 && i < t.Count && t[i].StartsWith("'");

        /// <summary>The first token after 'from' at the statement's own depth that is one of the words; -1 when none.</summary>
        private static int FindTop(List<string> t, int from, params string[] words)
        {
            int depth = 0;
            for (int k = 0; k < t.Count; k++)
            {
                if (t[k] == "(") depth++;
                else if (t[k] == ")") depth--;
                else if (k > from && depth == 0 && words.Any(w => string.Equals(w, t[k], StringComparison.OrdinalIgnoreCase))) return k;
            }
            return -1;
        }

        /// <summary>Whether the significant tokens after i are the words; 'end' is the last of them.</summary>
        private static bool Followed(List<string> t, int i, out int end, params string[] words)
        {
            end = i;
            foreach (string word in words)
            {
                end = NextSig(t, end);
                if (end >= t.Count || !string.Equals(t[end], word, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        private static void Blank(List<string> t, int from, int to)
        {
            for (int k = from; k <= to; k++) t[k] = "";
        }

        // Statements start at depth 0 with a statement keyword at line start, except a SELECT that
        // feeds an INSERT or follows UNION [ALL].
        private static IEnumerable<List<string>> Split(List<string> t)
        {
            var current = new List<string>();
            string kind = null, previous = null;
            bool fed = false;
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                string token = t[i];
                if (token == "(") depth++;
                else if (token == ")") depth--;
                if (!IsSpace(token))
                {
                    string word = Upper(token);
                    bool lineStart = i > 0 && t[i - 1].Contains('\n');
                    if (kind != null && depth == 0 && lineStart && statementWords.Contains(word)
                        && !(word == "SELECT" && (previous == "UNION" || previous == "ALL" || (kind == "INSERT" && !fed))))
                    {
                        yield return current;
                        current = new List<string>();
                        kind = null;
                    }
                    if (kind == null)
                    {
                        kind = word;
                        fed = false;
                    }
                    else if (depth == 0 && (word == "SELECT" || word == "VALUES"))
                        fed = true;
                    previous = word;
                }
                current.Add(token);
            }
            if (kind != null) yield return current;
        }

        private static PgStatement Statement(List<string> t)
        {
            var statement = new PgStatement();
            MapWords(t);
            int first = NextSig(t, -1);
            string kind = Upper(t[first]);
            int into = kind == "SELECT" ? FindTop(t, first, "INTO") : -1;
            statement.IsQuery = kind == "SELECT" && into < 0;
            statement.CountsRows = into >= 0 || kind == "INSERT" || kind == "UPDATE" || kind == "DELETE";
            int created = into >= 0 ? NextSig(t, into) : -1;
            if (kind == "CREATE" && Followed(t, first, out int table, "TABLE"))
                created = NextSig(t, table);
            // Only SELECT INTO '#x' gets TEMP; a '#x' made by CREATE TABLE is an ordinary table
            // here, while SQL Server scopes every '#' table to its session.
            if (created >= 0 && t[created].StartsWith("\"##"))
                statement.Creates.Add(t[created].Trim('"'));
            else if (into >= 0 && t[created].StartsWith("\"#"))
                t[into] += " TEMP";

            if (kind == "UPDATE")
                t = RewriteUpdate(t);
            else if (kind == "DELETE")
                t = RewriteDelete(t, first);
            else if (kind == "EXEC" || kind == "EXECUTE")
            {
                t[first] = "CALL";
                statement.IsCall = true;
                t.Insert(NextSig(t, first) + 1, "(");
                t.Add(")");
                statement.Creates.AddRange(t.Where(x => x.StartsWith("'##")).Select(x => x.Trim('\'')));
            }
            if (statement.IsQuery)
            {
                foreach (string word in t.Where(x => x.Length > 0 && char.IsLetter(x[0])))
                    statement.Spellings.TryAdd(word.ToLowerInvariant(), word);
            }
            statement.Sql = string.Concat(TopToLimit(t));
            return statement;
        }

        // [x], #x, ISNULL, GETDATE(), WITH(NOLOCK), CLUSTERED, '+' beside a string, T-SQL type names.
        private static void MapWords(List<string> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                string token = t[i];
                int end;
                if (token.StartsWith("["))
                {
                    string name = token.Substring(1, token.Length - 2);
                    t[i] = plainWord.IsMatch(name) ? name : "\"" + name + "\"";
                }
                else if (token.StartsWith("#"))
                    t[i] = "\"" + token + "\"";
                else if (token == "+" && (IsString(t, PrevSig(t, i)) || IsString(t, NextSig(t, i))))
                    t[i] = "||";
                else switch (Upper(token))
                {
                    // COALESCE takes its type from all its arguments, while SQL Server's ISNULL
                    // gives the type of its first.
                    case "ISNULL": t[i] = "COALESCE"; break;
                    // LOCALTIMESTAMP is the start time of the transaction, while GETDATE() gives
                    // the current time.
                    case "GETDATE":
                        if (Followed(t, i, out end, "(", ")")) { t[i] = "LOCALTIMESTAMP"; Blank(t, i + 1, end); }
                        break;
                    // NOLOCK's dirty reads are dropped: PostgreSQL readers see only committed
                    // rows.
                    case "WITH":
                        if (Followed(t, i, out end, "(", "NOLOCK", ")")) Blank(t, i, end);
                        break;
                    case "CLUSTERED": t[i] = ""; break;
                    case "DATETIME": t[i] = "TIMESTAMP"; break;
                    // BOOLEAN takes no integer 1 or 0 in an INSERT or a comparison, which SQL
                    // Server's BIT does.
                    case "BIT": t[i] = "BOOLEAN"; break;
                    // SMALLINT also takes negative values and values over 255, which SQL Server's
                    // TINYINT rejects.
                    case "TINYINT": t[i] = "SMALLINT"; break;
                    case "VARCHAR":
                    case "NVARCHAR":
                        if (Followed(t, i, out end, "(", "MAX", ")")) { t[i] = "TEXT"; Blank(t, i + 1, end); }
                        else t[i] = "VARCHAR";
                        break;
                }
            }
        }

        // UPDATE T|alias SET .. FROM T alias JOIN X ON c .. [WHERE w]
        //   to UPDATE T AS alias SET .. FROM X .. WHERE c [AND (w)]
        private static List<string> RewriteUpdate(List<string> t)
        {
            int set = FindTop(t, -1, "SET"), from = FindTop(t, set, "FROM");
            if (set < 0 || from < 0) return t;
            int table = NextSig(t, from), alias = NextSig(t, table);
            if (Upper(t[alias]) == "AS") alias = NextSig(t, alias);
            // Only the first join's ON moves into WHERE, so with a LEFT JOIN the rows of T without
            // a match are not updated, though SQL Server updates them.
            int join = FindTop(t, alias, "JOIN"), on = FindTop(t, join, "ON");
            if (join < 0 || on < 0) return t;
            int joins = FindTop(t, on, "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN", "WHERE");
            if (joins < 0) joins = t.Count;
            int where = FindTop(t, joins - 1, "WHERE");
            if (where < 0) where = t.Count;
            List<string> r = Tokenize("UPDATE " + t[table] + " AS " + t[alias] + " ");
            r.AddRange(t.GetRange(set, from - set));
            r.Add("FROM");
            r.AddRange(t.GetRange(join + 1, on - join - 1));
            r.AddRange(t.GetRange(joins, where - joins));
            r.AddRange(Tokenize(" WHERE "));
            r.AddRange(t.GetRange(on + 1, joins - on - 1));
            if (where < t.Count)
            {
                r.AddRange(Tokenize(" AND ("));
                r.AddRange(t.GetRange(where + 1, t.Count - where - 1));
                r.Add(")");
            }
            return r;
        }

        // DELETE T FROM ..joins.. WHERE w to DELETE FROM T WHERE ctid IN (SELECT <alias of T>.ctid FROM ..joins.. WHERE w);
        // DELETE T WHERE .. to DELETE FROM T WHERE ..
        private static List<string> RewriteDelete(List<string> t, int first)
        {
            int target = NextSig(t, first);
            if (Upper(t[target]) == "FROM") return t;
            int from = NextSig(t, target);
            List<string> r;
            if (from < t.Count && Upper(t[from]) == "FROM")
            {
                string alias = t[target];
                int named = FindTop(t, from, t[target]);
                int next = named < 0 ? t.Count : NextSig(t, named);
                if (next < t.Count && plainWord.IsMatch(t[next]) && !clauseWords.Contains(Upper(t[next])))
                    alias = t[next];
                r = Tokenize("DELETE FROM " + t[target] + " WHERE ctid IN (SELECT " + alias + ".ctid ");
                r.AddRange(t.GetRange(from, t.Count - from));
                r.Add(")");
                return r;
            }
            r = Tokenize("DELETE FROM ");
            r.AddRange(t.GetRange(target, t.Count - target));
            return r;
        }

        // TOP n / TOP(n) to LIMIT n at the end of its (sub)query.
        private static List<string> TopToLimit(List<string> t)
        {
            var r = new List<string>();
            var pending = new Dictionary<int, string>();
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                string token = t[i];
                int before = PrevSig(t, i);
                if (Upper(token) == "TOP" && before >= 0 && (Upper(t[before]) == "SELECT" || Upper(t[before]) == "DISTINCT"))
                {
                    int n = NextSig(t, i);
                    bool parens = t[n] == "(";
                    if (parens) n = NextSig(t, n);
                    pending[depth] = t[n];
                    i = parens ? NextSig(t, n) : n;
                    continue;
                }
                if (token == "(") depth++;
                else if (token == ")")
                {
                    if (pending.Remove(depth, out string limit)) r.Add(" LIMIT " + limit);
                    depth--;
                }
                r.Add(token);
            }
            if (pending.Remove(0, out string last)) r.Add(" LIMIT " + last);
            return r;
        }
    }
}
