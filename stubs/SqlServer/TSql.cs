// Part of the stand-in for SQL Server: reads T-SQL batches, runs their control flow, system
// procedures and stored procedures itself, and hands each plain statement on to SQLite with
// SQL Server's names ([db].[dbo].[table], N'…', [set] patterns in LIKE) turned into SQLite's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>A token: w word, i quoted identifier, s string, n number, v variable, p punctuation.</summary>
    public class Tok
    {
        public char Kind;
        public string Text;
        public int Start;

        public bool Is(string word)
        {
            return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsName { get { return Kind == 'w' || Kind == 'i'; } }

        public bool IsPunct(string p) { return Kind == 'p' && Text == p; }

        public static List<Tok> Read(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                char next = i + 1 < s.Length ? s[i + 1] : '\0';
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && next == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && next == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? s.Length : end + 2;
                    continue;
                }
                var t = new Tok { Start = i };
                if ((c == 'N' || c == 'n') && next == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var text = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + text + "'.");
                        if (s[i] != close) { text.Append(s[i]); continue; }
                        if (i + 1 < s.Length && s[i + 1] == close) { text.Append(close); i++; continue; }
                        i++;
                        break;
                    }
                    t.Kind = c == '\'' ? 's' : 'i';
                    t.Text = text.ToString();
                }
                else
                {
                    if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
                    {
                        t.Kind = c == '@' ? 'v' : 'w';
                        for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0); i++) { }
                    }
                    else if (char.IsDigit(c))
                    {
                        t.Kind = 'n';
                        // A constant such as 0x1F or 1E5 splits into the number 0 or 1 and the
                        // word x1F or E5, whereas SQL Server reads each as one constant.
                        for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    }
                    else
                    {
                        t.Kind = 'p';
                        i += Array.IndexOf(new[] { "<=", ">=", "<>", "!=" }, s.Substring(i, Math.Min(2, s.Length - i))) >= 0 ? 2 : 1;
                    }
                    t.Text = s.Substring(t.Start, i - t.Start);
                }
                list.Add(t);
            }
            return list;
        }
    }

    /// <summary>A statement: a block, an IF, a CREATE PROCEDURE text, an EXEC, or one plain statement.</summary>
    public class Stmt
    {
        public string Kind;
        public List<Tok> Toks;
        public List<Stmt> Body;
        public Stmt Else;
        public string Text;
    }

    /// <summary>Splits a batch into statements; T-SQL needs no semicolons, so a keyword starts one.</summary>
    public class Parser
    {
        static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "USE", "CREATE", "ALTER", "DROP" };
        readonly List<Tok> t;
        readonly string source;
        int i;

        public Parser(string sql)
        {
            source = sql;
            t = Tok.Read(sql);
        }

        public List<Stmt> Batch()
        {
            var list = new List<Stmt>();
            while (i < t.Count)
            {
                Stmt s = Statement(list.Count == 0);
                if (s != null) list.Add(s);
            }
            return list;
        }

        bool AtStart(int j)
        {
            return j < t.Count && (t[j].IsPunct(";") || t[j].Kind == 'w' && Starts.Contains(t[j].Text));
        }

        Stmt Statement(bool first)
        {
            Tok k = t[i];
            if (k.IsPunct(";")) { i++; return null; }
            if (k.Is("BEGIN"))
            {
                i++;
                var block = new Stmt { Kind = "block", Body = new List<Stmt>() };
                while (i < t.Count && !t[i].Is("END"))
                {
                    Stmt s = Statement(false);
                    if (s != null) block.Body.Add(s);
                }
                i++;
                return block;
            }
            if (k.Is("IF"))
            {
                i++;
                var s = new Stmt { Kind = "if", Toks = Until("IF") };
                s.Body = new List<Stmt> { Statement(false) };
                if (i < t.Count && t[i].Is("ELSE"))
                {
                    i++;
                    s.Else = Statement(false);
                }
                return s;
            }
            // CREATE PROCEDURE is accepted after other statements of the batch, which run first,
            // whereas SQL Server refuses it unless it is the batch's first statement.
            if (k.Is("CREATE") && i + 1 < t.Count && (t[i + 1].Is("PROC") || t[i + 1].Is("PROCEDURE")))
            {
                i = t.Count;
                return new Stmt { Kind = "proc", Text = source.Substring(k.Start) };
            }
            if (k.Is("EXEC") || k.Is("EXECUTE") || first && k.IsName && !Starts.Contains(k.Text))
            {
                // A batch that starts with a procedure's name runs it, as EXEC would.
                if (!k.IsName || Starts.Contains(k.Text)) i++;
                return new Stmt { Kind = "exec", Toks = Until("EXEC") };
            }
            i++;
            var toks = Until(k.Text.ToUpperInvariant());
            toks.Insert(0, k);
            return new Stmt { Kind = "sql", Toks = toks };
        }

        /// <summary>The tokens up to the next statement's keyword, outside parentheses and CASE.</summary>
        List<Tok> Until(string lead)
        {
            var list = new List<Tok>();
            int depth = 0, cases = 0;
            bool setSeen = false;
            while (i < t.Count)
            {
                Tok x = t[i];
                if (depth == 0 && cases == 0 && AtStart(i) && !(lead == "EXEC" && list.Count == 0))
                {
                    bool part = x.Is("SELECT") && (lead == "INSERT" || lead == "CREATE")
                        || x.Is("SET") && (lead == "UPDATE" || lead == "ALTER") && !setSeen;
                    if (!part) break;
                    setSeen |= x.Is("SET");
                }
                if (x.IsPunct("(")) depth++;
                else if (x.IsPunct(")")) depth--;
                else if (x.Is("CASE")) cases++;
                else if (x.Is("END") && cases > 0) cases--;
                list.Add(x);
                i++;
            }
            return list;
        }
    }

    public partial class Session
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        void RunBatch(string sql, Dictionary<string, object> vars, byte done)
        {
            foreach (Stmt s in new Parser(sql).Batch())
                Execute(s, vars, done);
        }

        void Execute(Stmt s, Dictionary<string, object> vars, byte done)
        {
            if (s == null) return;
            switch (s.Kind)
            {
                case "block":
                    foreach (Stmt b in s.Body) Execute(b, vars, done);
                    return;
                case "if":
                    if (Convert.ToInt64(Evaluate("SELECT CASE WHEN (", s.Toks, ") THEN 1 ELSE 0 END", vars)) == 1)
                        Execute(s.Body[0], vars, done);
                    else
                        Execute(s.Else, vars, done);
                    return;
                case "proc":
                    CreateProcedure(s.Text);
                    Done(done, 0x01, 0, 0);
                    return;
                case "exec":
                    Exec(s.Toks, vars);
                    return;
            }
            List<Tok> toks = s.Toks;
            if (toks[0].Is("DECLARE"))
            {
                // A value given in the DECLARE itself, as in DECLARE @n int = 5, is dropped and @n
                // starts as NULL, whereas SQL Server sets it to that value.
                int depth = 0;
                foreach (Tok x in toks)
                {
                    if (x.IsPunct("(")) depth++;
                    else if (x.IsPunct(")")) depth--;
                    else if (x.Kind == 'v' && depth == 0) vars[x.Text] = null;
                }
            }
            else if (toks[0].Is("SET"))
            {
                // Any other SET, such as SET NOCOUNT ON, does nothing here, whereas SQL Server
                // applies the option; NOCOUNT, for instance, drops the row counts from DONE.
                if (toks.Count > 2 && toks[1].Kind == 'v' && toks[2].IsPunct("="))
                {
                    Declared(toks[1], vars);
                    vars[toks[1].Text] = Evaluate("SELECT ", toks.GetRange(3, toks.Count - 3), "", vars);
                }
            }
            else if (toks[0].Is("USE"))
            {
                Use(toks[1].Text, false);
                Done(done, 0x01, 0, 0);
            }
            else if (toks[0].Is("CREATE") && toks.Count > 2 && toks[1].Is("DATABASE"))
                CreateDatabase(toks, done);
            else if (toks[0].Is("ALTER") && toks.Count > 2 && toks[1].Is("DATABASE"))
            {
                // Any option other than SINGLE_USER and MULTI_USER, such as SET RECOVERY SIMPLE or
                // MODIFY NAME, is taken without effect, whereas SQL Server applies it.
                foreach (Tok x in toks)
                    if (x.Is("SINGLE_USER") || x.Is("MULTI_USER"))
                        server.SetSingleUser(this, toks[2].Text, x.Is("SINGLE_USER"));
                Done(done, 0x01, 0, 0);
            }
            else
                Sql(toks, vars, done);
        }

        static void Declared(Tok v, Dictionary<string, object> vars)
        {
            if (!vars.ContainsKey(v.Text))
                throw new SqlError(137, "Must declare the scalar variable \"" + v.Text + "\".", 15);
        }

        /// <summary>A plain statement: SELECT @var = … sets variables, a SELECT returns rows, the rest
        /// returns the count of rows it changed.</summary>
        void Sql(List<Tok> toks, Dictionary<string, object> vars, byte done)
        {
            var assigned = new List<string>();
            bool select = toks[0].Is("SELECT");
            if (select && toks.Count > 2 && toks[1].Kind == 'v' && toks[2].IsPunct("="))
            {
                var rest = new List<Tok> { toks[0] };
                int depth = 0;
                bool item = true, list = true;
                for (int j = 1; j < toks.Count; j++)
                {
                    Tok x = toks[j];
                    if (list && depth == 0 && item && x.Kind == 'v' && j + 1 < toks.Count && toks[j + 1].IsPunct("="))
                    {
                        Declared(x, vars);
                        assigned.Add(x.Text);
                        j++;
                        item = false;
                        continue;
                    }
                    if (depth == 0 && x.Is("FROM")) list = false;
                    item = depth == 0 && x.IsPunct(",");
                    if (x.IsPunct("(")) depth++;
                    else if (x.IsPunct(")")) depth--;
                    rest.Add(x);
                }
                toks = rest;
            }
            using (SqliteCommand cmd = Command(toks, vars))
            {
                try
                {
                    if (select)
                    {
                        string[] names;
                        List<object[]> rows = Read(cmd, out names);
                        if (assigned.Count == 0)
                        {
                            Result(names, rows, done);
                            return;
                        }
                        foreach (object[] row in rows)
                            for (int c = 0; c < assigned.Count; c++) vars[assigned[c]] = row[c];
                        Done(done, 0x01, 0xC1, 0);
                        return;
                    }
                    int count = cmd.ExecuteNonQuery();
                    int command = toks[0].Is("INSERT") ? 0xC3 : toks[0].Is("DELETE") ? 0xC4 : toks[0].Is("UPDATE") ? 0xC5 : 0;
                    if (command == 0) Done(done, 0x01, 0, 0);
                    else Done(done, 0x11, command, count);
                }
                catch (SqliteException e)
                {
                    throw Map(e);
                }
            }
        }

        static SqlError Map(SqliteException e)
        {
            string m = e.Message;
            int at = m.LastIndexOf(": ", StringComparison.Ordinal);
            string name = at < 0 ? "" : m.Substring(at + 2).Trim();
            if (m.Contains("no such table")) return new SqlError(208, "Invalid object name '" + name + "'.");
            if (m.Contains("no such column")) return new SqlError(207, "Invalid column name '" + name + "'.");
            if (m.Contains("already exists")) return new SqlError(2714, "There is already an object named '" + m.Split(' ')[m.Split(' ').Length - 3] + "' in the database.");
            if (m.Contains("UNIQUE constraint")) return new SqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key: " + name + ".", 14);
            if (m.Contains("syntax error")) return new SqlError(102, "Incorrect syntax: " + m.Replace('\n', ' '), 15);
            return new SqlError(50000, m.Replace('\n', ' '));
        }

        static List<object[]> Read(SqliteCommand cmd, out string[] names)
        {
            var rows = new List<object[]>();
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                names = new string[r.FieldCount];
                for (int c = 0; c < names.Length; c++) names[c] = r.GetName(c);
                while (r.Read())
                {
                    var row = new object[names.Length];
                    for (int c = 0; c < row.Length; c++)
                    {
                        object v = r.GetValue(c);
                        row[c] = v is DBNull ? null : v is long || v is int || v is short || v is byte || v is bool ? Convert.ToInt64(v) : (object)Convert.ToString(v, Invariant);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        object Evaluate(string before, List<Tok> toks, string after, Dictionary<string, object> vars)
        {
            using (SqliteCommand cmd = Command(toks, vars))
            {
                cmd.CommandText = before + cmd.CommandText + after;
                try
                {
                    object v = cmd.ExecuteScalar();
                    return v is DBNull ? null : v;
                }
                catch (SqliteException e)
                {
                    throw Map(e);
                }
            }
        }

        /// <summary>The statement in SQLite's words, with the variables bound as parameters.</summary>
        SqliteCommand Command(List<Tok> toks, Dictionary<string, object> vars)
        {
            SqliteCommand cmd = conn.CreateCommand();
            var text = new StringBuilder();
            var bound = new List<string>();
            for (int j = 0; j < toks.Count; j++)
            {
                Tok x = toks[j];
                if (x.IsName && j + 1 < toks.Count && toks[j + 1].IsPunct("."))
                {
                    var parts = new List<string> { x.Text };
                    while (j + 1 < toks.Count && toks[j + 1].IsPunct("."))
                    {
                        j++;
                        if (j + 1 < toks.Count && (toks[j + 1].IsName || toks[j + 1].IsPunct("*")))
                            parts.Add(toks[++j].Text);
                        else
                            parts.Add("");
                    }
                    text.Append(Name(parts));
                }
                else if (x.Kind == 'i') text.Append(Quote(x.Text));
                else if (x.Kind == 's') text.Append('\'').Append(x.Text.Replace("'", "''")).Append('\'');
                else if (x.Kind == 'v')
                {
                    Declared(x, vars);
                    int index = bound.FindIndex(b => string.Equals(b, x.Text, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        index = bound.Count;
                        bound.Add(x.Text);
                        cmd.Parameters.AddWithValue("@p" + index, vars[x.Text] ?? DBNull.Value);
                    }
                    text.Append("@p").Append(index);
                }
                else text.Append(x.Text);
                text.Append(' ');
            }
            cmd.CommandText = text.ToString();
            Functions.Connection = conn;
            return cmd;
        }

        static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        /// <summary>db.dbo.table is the table of that database (attached for the session), dbo.table
        /// the table of the session's own database.</summary>
        string Name(List<string> parts)
        {
            int n = parts.Count;
            string last = parts[n - 1] == "*" ? "*" : Quote(parts[n - 1]);
            // In a two-part name, a first part other than dbo goes to SQLite as a database name.
            // That name is found only if a three-part name has already attached a database of that
            // name, so sys.objects fails, whereas SQL Server reads that part as a schema.
            if (n == 2)
                return parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase) ? last : Quote(parts[0]) + "." + last;
            string db = parts[n - 3];
            // In a three-part name the middle part is dropped, so db.other.t is db's table t,
            // whereas SQL Server looks for t in the schema other.
            if (db.Length == 0 || db.Equals(Database, StringComparison.OrdinalIgnoreCase)) return last;
            if (!attached.Exists(a => a.Equals(db, StringComparison.OrdinalIgnoreCase)))
            {
                string file = server.FileOf(db);
                if (file == null) throw new SqlError(208, "Invalid object name '" + string.Join(".", parts) + "'.");
                using (var cmd = new SqliteCommand("ATTACH DATABASE @file AS " + Quote(db), conn))
                {
                    cmd.Parameters.AddWithValue("@file", file);
                    cmd.ExecuteNonQuery();
                }
                attached.Add(db);
            }
            return Quote(db) + "." + last;
        }

        /// <summary>EXEC name arg, arg … (the arguments are expressions, or @param = expression).</summary>
        void Exec(List<Tok> toks, Dictionary<string, object> vars)
        {
            string name = toks[0].Text;
            int j = 1;
            while (j < toks.Count && toks[j].IsPunct("."))
                if (++j < toks.Count && toks[j].IsName) name = toks[j++].Text;
            var args = new List<KeyValuePair<string, object>>();
            while (j < toks.Count)
            {
                var arg = new List<Tok>();
                int depth = 0;
                for (; j < toks.Count && !(depth == 0 && toks[j].IsPunct(",")); j++)
                {
                    if (toks[j].IsPunct("(")) depth++;
                    else if (toks[j].IsPunct(")")) depth--;
                    arg.Add(toks[j]);
                }
                j++;
                string key = null;
                if (arg.Count > 2 && arg[0].Kind == 'v' && arg[1].IsPunct("="))
                {
                    key = arg[0].Text;
                    arg.RemoveRange(0, 2);
                }
                // A bare word as an argument is a string, as in EXEC xp_msver ProductVersion.
                bool word = arg.Count == 1 && arg[0].Kind == 'w' && !arg[0].Is("NULL");
                args.Add(new KeyValuePair<string, object>(key, word ? arg[0].Text : Evaluate("SELECT ", arg, "", vars)));
            }
            // The OUTPUT values that Call returns are dropped, so EXEC p @x OUTPUT leaves @x as it
            // was, whereas SQL Server assigns the procedure's value to @x.
            Call(name, args, 0xFF);
        }

        object FindLogin(string name)
        {
            return server.Catalog("SELECT name FROM sysxlogins WHERE name = @p0", name);
        }

        /// <summary>Runs a system procedure, or a stored procedure of the session's database; returns
        /// the values of its OUTPUT parameters.</summary>
        Dictionary<string, object> Call(string name, List<KeyValuePair<string, object>> args, byte done)
        {
            var a = new string[4];
            for (int k = 0; k < a.Length && k < args.Count; k++) a[k] = args[k].Value == null ? null : Convert.ToString(args[k].Value, Invariant);
            switch (name.ToLowerInvariant())
            {
                case "sp_addlogin":
                    if (FindLogin(a[0]) != null) throw new SqlError(15025, "The server principal '" + a[0] + "' already exists.");
                    // Only the name and password are kept; the default database, which SQL
                    // Server's sp_addlogin takes as its third argument, is ignored.
                    server.Catalog("INSERT INTO sysxlogins VALUES (@p0, @p1)", a[0], a[1] ?? "");
                    return null;
                case "sp_password":
                    if (FindLogin(a[2]) == null) throw new SqlError(15151, "Cannot alter the login '" + a[2] + "', because it does not exist or you do not have permission.");
                    server.Catalog("UPDATE sysxlogins SET password = @p0 WHERE name = @p1", a[1] ?? "", a[2]);
                    return null;
                case "sp_dropuser":
                    if (Convert.ToInt64(Local("DELETE FROM sysusers WHERE name = @p0; SELECT changes()", a[0])) == 0)
                        throw new SqlError(15008, "User '" + a[0] + "' does not exist in the current database.");
                    return null;
                case "sp_changedbowner":
                    if (FindLogin(a[0]) == null) throw new SqlError(15151, "Cannot find the principal '" + a[0] + "', because it does not exist or you do not have permission.");
                    if (Local("SELECT name FROM sysusers WHERE name = @p0", a[0]) != null)
                        throw new SqlError(15110, "The proposed new database owner is already a user or aliased in the database.");
                    server.Catalog("UPDATE sysdatabases SET owner = @p0 WHERE name = @p1", a[0], Database);
                    return null;
                case "sp_renamedb":
                    if (server.FileOf(a[0]) == null) throw new SqlError(911, "Database '" + a[0] + "' does not exist. Make sure that the name is entered correctly.");
                    if (server.FileOf(a[1]) != null) throw new SqlError(1801, "Database '" + a[1] + "' already exists. Choose a different database name.");
                    server.Catalog("UPDATE sysdatabases SET name = @p1 WHERE name = @p0", a[0], a[1]);
                    return null;
                case "xp_msver":
                    var rows = new List<object[]>();
                    // Only the ProductVersion row is returned, even with no argument, whereas SQL
                    // Server then lists all its rows, such as Platform and ProcessorCount.
                    if (a[0] == null || a[0].Equals("ProductVersion", StringComparison.OrdinalIgnoreCase))
                        rows.Add(new object[] { 2L, "ProductVersion", server.VersionParts[0] * 65536L + server.VersionParts[1], server.Version });
                    Result(new[] { "Index", "Name", "Internal_Value", "Character_Value" }, rows, done);
                    return null;
            }
            var definition = Local("SELECT definition FROM sysprocedures WHERE name = @p0", name) as string;
            if (definition == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            // CREATE PROCEDURE name @param type [= default] [OUTPUT], … AS body
            List<Tok> t = Tok.Read(definition);
            int j = 3;
            while (j < t.Count && t[j].IsPunct(".")) j += 2;
            var scope = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var outputs = new List<string>();
            for (int position = 0; j < t.Count && !t[j].Is("AS"); j++)
            {
                if (t[j].Kind != 'v') continue;
                string parameter = t[j].Text;
                object value = null;
                bool output = false;
                for (int depth = 0; j + 1 < t.Count && !t[j + 1].Is("AS") && !(depth == 0 && t[j + 1].IsPunct(",")); j++)
                {
                    Tok x = t[j + 1];
                    if (x.IsPunct("(")) depth++;
                    else if (x.IsPunct(")")) depth--;
                    else if (x.IsPunct("=")) value = Evaluate("SELECT ", t.GetRange(j + 2, 1), "", scope);
                    output |= x.Is("OUTPUT") || x.Is("OUT");
                }
                int given = args.FindIndex(p => string.Equals(p.Key, parameter, StringComparison.OrdinalIgnoreCase));
                if (given < 0 && position < args.Count && string.IsNullOrEmpty(args[position].Key)) given = position;
                // A parameter with no default that the caller leaves out becomes NULL here, and
                // extra arguments are dropped, whereas SQL Server rejects both, with error 201 for
                // the missing parameter.
                if (given >= 0) value = args[given].Value;
                scope[parameter] = value;
                if (output) outputs.Add(parameter);
                position++;
            }
            if (j >= t.Count) throw new SqlError(102, "Incorrect syntax in procedure '" + name + "'.");
            RunBatch(definition.Substring(t[j].Start + 2), scope, 0xFF);
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string o in outputs) result[o] = scope[o];
            return result;
        }

        /// <summary>Runs SQL on the session's own database, as Server.Scalar does.</summary>
        object Local(string sql, params object[] values)
        {
            return Server.Scalar(conn, sql, values);
        }

        void CreateProcedure(string text)
        {
            List<Tok> t = Tok.Read(text);
            int j = 2;
            while (j + 2 < t.Count && t[j + 1].IsPunct(".")) j += 2;
            if (Local("SELECT name FROM sysprocedures WHERE name = @p0", t[j].Text) != null)
                throw new SqlError(2714, "There is already an object named '" + t[j].Text + "' in the database.");
            Local("INSERT INTO sysprocedures VALUES (@p0, @p1)", t[j].Text, text);
        }

        /// <summary>CREATE DATABASE [name] makes a new file; … ON (FILENAME = '…') FOR ATTACH takes
        /// an existing one.</summary>
        void CreateDatabase(List<Tok> toks, byte done)
        {
            string name = toks[2].Text, file = null;
            bool attach = false;
            for (int j = 3; j < toks.Count; j++)
            {
                if (toks[j].Is("FILENAME") && j + 2 < toks.Count) file = toks[j + 2].Text;
                attach |= toks[j].Is("ATTACH");
            }
            if (server.FileOf(name) != null)
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            if (attach)
            {
                string cannot = "Unable to open the physical file \"" + file + "\". ";
                if (Directory.Exists(file)) throw new SqlError(5120, cannot + "Operating system error 5: \"5(Access is denied.)\".");
                if (!File.Exists(file)) throw new SqlError(5120, cannot + "Operating system error 2: \"2(The system cannot find the file specified.)\".");
                try
                {
                    using (var c = new SqliteConnection("Data Source=" + file + ";Version=3"))
                    using (var cmd = new SqliteCommand("SELECT count(*) FROM sqlite_master", c))
                    {
                        c.Open();
                        cmd.ExecuteScalar();
                    }
                }
                catch (SqliteException e)
                {
                    throw new SqlError(5120, cannot + e.Message.Replace('\n', ' '));
                }
            }
            else
            {
                file = file ?? Path.Combine(server.DataFolder, name + ".mdf");
                if (File.Exists(file))
                    throw new SqlError(5170, "Cannot create file '" + file + "' because it already exists. Change the file path or the file name, and retry the operation.");
                Server.Open(file).Dispose();
            }
            server.Catalog("INSERT INTO sysdatabases VALUES (@p0, @p1, @p2)", name, file, login);
            Done(done, 0x01, 0, 0);
        }
    }

    /// <summary>SQL Server's functions that SQLite lacks, and LIKE with SQL Server's patterns.</summary>
    public static class Functions
    {
        [ThreadStatic] public static SqliteConnection Connection;

        public static void Register()
        {
            SqliteFunction.RegisterFunction(typeof(ObjectId));
            SqliteFunction.RegisterFunction(typeof(ObjectProperty));
            SqliteFunction.RegisterFunction(typeof(Like));
        }

        /// <summary>object_id('[dbo].[name]'): the object's id in the session's database.</summary>
        [SqliteFunction(Name = "object_id", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class ObjectId : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull) return null;
                List<Tok> parts = Tok.Read(Convert.ToString(args[0]));
                // Only names in sqlite_master are found, so a stored procedure, which is kept in
                // sysprocedures, gives NULL, and any schema or database part of the name is
                // ignored. SQL Server returns the procedure's id and looks in the named schema.
                return Server.Scalar(Connection, "SELECT rowid FROM sqlite_master WHERE name = @p0 COLLATE NOCASE", parts[parts.Count - 1].Text);
            }
        }

        /// <summary>OBJECTPROPERTY(id, 'IsUserTable'): 1 for a table that is not the catalog's.</summary>
        [SqliteFunction(Name = "objectproperty", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class ObjectProperty : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Any property other than IsUserTable gives NULL, whereas SQL Server answers many
                // others, such as IsView or IsProcedure.
                if (!"IsUserTable".Equals(Convert.ToString(args[1]), StringComparison.OrdinalIgnoreCase)) return null;
                return Server.Scalar(Connection, "SELECT type = 'table' AND name NOT IN ('sysusers', 'sysprocedures') FROM sqlite_master WHERE rowid = @p0", args[0]);
            }
        }

        /// <summary>X LIKE Y, case-insensitive, with %, _, [set] and [^set].</summary>
        [SqliteFunction(Name = "like", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Like : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Matching here is always case-insensitive, whereas in SQL Server it follows the
                // collation.
                if (args[0] is DBNull || args[1] is DBNull) return null;
                string p = Convert.ToString(args[0], CultureInfo.InvariantCulture);
                var rx = new StringBuilder("^");
                for (int i = 0; i < p.Length; i++)
                {
                    int close = p[i] == '[' ? p.IndexOf(']', i + 1) : -1;
                    if (p[i] == '%') rx.Append(".*");
                    else if (p[i] == '_') rx.Append('.');
                    else if (close > i)
                    {
                        rx.Append('[').Append(p.Substring(i + 1, close - i - 1).Replace("\\", "\\\\")).Append(']');
                        i = close;
                    }
                    else rx.Append(Regex.Escape(p[i].ToString()));
                }
                string value = Convert.ToString(args[1], CultureInfo.InvariantCulture);
                return Regex.IsMatch(value, rx.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 1 : 0;
            }
        }
    }
}
