// A stand-in for Microsoft SQL Server, which can't be had here: one client connection's statements,
// run on its own SQLite connection to the database file. T-SQL's DECLARE, SET, SELECT @v = and PRINT
// run here with their variables bound as SQLite parameters; '+' becomes tsql_plus, which joins two
// strings and adds anything else; sys.columns, sys.types and sysobjects are views of SQLite's schema.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

public sealed class TsqlSession : IDisposable
{
    /// <summary>
    /// sysobjects has only id and name here, and sys_types numbers the type names found in the
    /// database alphabetically, so its ids differ from SQL Server's fixed ones, such as 56 for int.
    /// </summary>
    private const string Catalog = @"
        CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name FROM main.sqlite_schema WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%';
        CREATE TEMP VIEW tsql_columns AS SELECT o.id AS object_id, c.name AS name, c.cid + 1 AS column_id, c.""notnull"" = 0 AS is_nullable,
            lower(trim(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END)) AS type_name
            FROM sysobjects o JOIN pragma_table_info(o.name) c;
        CREATE TEMP VIEW sys_types AS SELECT type_name AS name, row_number() OVER (ORDER BY type_name) AS system_type_id,
            row_number() OVER (ORDER BY type_name) AS user_type_id FROM (SELECT DISTINCT type_name FROM tsql_columns);
        CREATE TEMP VIEW sys_columns AS SELECT c.object_id, c.name, c.column_id, t.system_type_id, t.user_type_id, c.is_nullable
            FROM tsql_columns c JOIN sys_types t ON t.name = c.type_name;";

    // Words that are never an operand of '+'.
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "select", "distinct", "from", "where", "and", "or", "not", "when", "then", "else", "on", "by", "as", "is", "in", "like", "set", "values",
    };

    private static readonly Regex TokenPattern = new(@"\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@*[\w.#$]+|<=|>=|<>|!=|\|\||.", RegexOptions.Singleline);

    private readonly SqliteConnection sqlite;
    private bool formatOnly;

    private record Token(string Text, bool Space)
    {
        public bool Is(string word) => Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        public bool IsVariable => Text.StartsWith('@');
    }

    public TsqlSession(string databaseFile)
    {
        sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString());
        sqlite.Open();
        sqlite.CreateFunction("tsql_plus", (object? left, object? right) => Plus(left, right));
        // A negative length makes Remove throw here, so the statement fails, while SQL Server's
        // STUFF returns NULL for it.
        sqlite.CreateFunction("stuff", (string? text, long start, long length, string? insert) =>
            text == null || start < 1 || start > text.Length ? null : text.Remove((int)start - 1, (int)Math.Min(length, text.Length - start + 1)).Insert((int)start - 1, insert ?? ""));
        sqlite.CreateFunction("left", (string? text, long length) => text?.Substring(0, (int)Math.Min(length, text.Length)));
        using var command = new SqliteCommand(Catalog, sqlite);
        command.ExecuteNonQuery();
    }

    public void Dispose() => sqlite.Dispose();

    /// <summary>
    /// Runs a batch statement by statement, writing result sets, PRINT messages and DONE tokens to
    /// reply; the first statement that fails ends the batch with an ERROR token.
    /// </summary>
    public void Run(string batch, Dictionary<string, object?> variables, TdsReply reply)
    {
        try
        {
            foreach (List<Token> statement in Split(Tokenize(batch)))
            {
                RunStatement(statement, variables, reply);
            }
            reply.Done(TdsReply.DoneFinal, 0);
        }
        catch (Exception e)
        {
            // SQL Server ends only the failing statement for many errors and goes on with the
            // batch; here any error ends it.
            reply.Error(e.Message);
            reply.Done(TdsReply.DoneError, 0);
        }
    }

    private void RunStatement(List<Token> statement, Dictionary<string, object?> variables, TdsReply reply)
    {
        bool assigns = statement.Count > 2 && statement[1].IsVariable && statement[2].Text == "=";
        if (statement[0].Is("declare"))
        {
            int equals = statement.FindIndex(token => token.Text == "=");
            // Only the first name after DECLARE is declared and its type is ignored, so the value
            // keeps the type it was evaluated to, and DECLARE @a int, @b int declares only @a,
            // unlike SQL Server.
            variables[statement[1].Text] = equals < 0 ? null : Evaluate(statement.Skip(equals + 1).ToList(), variables);
        }
        else if ((statement[0].Is("set") || statement[0].Is("select")) && assigns)
        {
            Assign(statement, variables);
        }
        else if (statement[0].Is("set"))
        {
            // Session options; only FMTONLY, which a schema-only read sends, changes anything here.
            if (statement.Count > 2 && statement[1].Is("fmtonly"))
            {
                formatOnly = statement[2].Is("on");
            }
        }
        else if (statement[0].Is("print"))
        {
            reply.Info(Convert.ToString(Evaluate(statement.Skip(1).ToList(), variables), CultureInfo.InvariantCulture) ?? "");
        }
        else
        {
            Query(statement, variables, reply);
        }
    }

    private object? Evaluate(List<Token> expression, Dictionary<string, object?> variables)
    {
        using SqliteCommand command = Command("SELECT " + Translate(expression), variables);
        object? value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// SET @v = expression, or SELECT @v = expression FROM …: the assignment runs once a row, in the
    /// query's order, each row seeing the value that the row before left, so the rows are taken one
    /// at a time.
    /// </summary>
    private void Assign(List<Token> statement, Dictionary<string, object?> variables)
    {
        int from = statement.FindIndex(3, token => token.Is("from"));
        from = from < 0 ? statement.Count : from;
        string sql = "SELECT " + Translate(statement.GetRange(3, from - 3)) + Translate(statement.Skip(from).ToList()) + " LIMIT 1 OFFSET $row";
        for (int row = 0; ; row++)
        {
            using SqliteCommand command = Command(sql, variables);
            command.Parameters.AddWithValue("$row", row);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return;
            }
            // Only the first variable is assigned, so in SELECT @a = x, @b = y the second part is
            // run as a comparison and @b keeps its value, unlike SQL Server.
            variables[statement[1].Text] = reader.IsDBNull(0) ? null : reader.GetValue(0);
        }
    }

    private void Query(List<Token> statement, Dictionary<string, object?> variables, TdsReply reply)
    {
        using SqliteCommand command = Command(Translate(statement), variables);
        using SqliteDataReader reader = command.ExecuteReader();
        // Under SET FMTONLY ON a statement with no result columns, such as an INSERT, still runs
        // and changes data here, whereas SQL Server returns only metadata and changes nothing.
        if (reader.FieldCount == 0)
        {
            bool counts = statement[0].Is("insert") || statement[0].Is("update") || statement[0].Is("delete");
            reply.Done((ushort)(TdsReply.DoneMore | (counts ? TdsReply.DoneCount : 0)), counts ? reader.RecordsAffected : 0);
            return;
        }
        var names = new List<string>();
        var types = new List<string?>();
        var nullable = new List<bool>();
        foreach (System.Data.DataRow column in reader.GetSchemaTable().Rows)
        {
            names.Add((string)column["ColumnName"]);
            types.Add(column["BaseTableName"] is string table && column["BaseColumnName"] is string name ? DeclaredType(table, name) : null);
            nullable.Add(column["AllowDBNull"] is not false);
        }
        var rows = new List<object?[]>();
        while (!formatOnly && reader.Read())
        {
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        }
        reply.ResultSet(names, types, nullable, rows);
        reply.Done(TdsReply.DoneMore | TdsReply.DoneCount, rows.Count, TdsReply.SelectCommand);
    }

    /// <summary>The column's type as the table's DDL wrote it, such as decimal(10,2).</summary>
    private string? DeclaredType(string table, string column)
    {
        using var command = new SqliteCommand("SELECT type FROM pragma_table_info($table) WHERE name = $column", sqlite);
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$column", column);
        return command.ExecuteScalar() as string;
    }

    private SqliteCommand Command(string sql, Dictionary<string, object?> variables)
    {
        var command = new SqliteCommand(sql, sqlite);
        foreach (var (name, value) in variables)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private static object? Plus(object? left, object? right) => (left, right) switch
    {
        (null, _) or (_, null) => null,
        (string a, string b) => a + b,
        (long a, long b) => a + b,
        _ => Convert.ToDouble(left, CultureInfo.InvariantCulture) + Convert.ToDouble(right, CultureInfo.InvariantCulture),
    };

    private static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        bool space = false;
        foreach (Match match in TokenPattern.Matches(sql))
        {
            if (char.IsWhiteSpace(match.Value[0]) || match.Value.StartsWith("--") || match.Value.StartsWith("/*"))
            {
                space = true;
                continue;
            }
            tokens.Add(new Token(match.Value, space));
            space = false;
        }
        return tokens;
    }

    /// <summary>
    /// Statements end at ';' and, as T-SQL needs no separator, where DECLARE, PRINT, SET (outside an
    /// UPDATE) or an assigning SELECT begins, and where a SELECT follows a DECLARE, SET or PRINT.
    /// </summary>
    private static List<List<Token>> Split(List<Token> tokens)
    {
        var statements = new List<List<Token>>();
        var current = new List<Token>();
        int depth = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            bool assigns = i + 2 < tokens.Count && tokens[i + 1].IsVariable && tokens[i + 2].Text == "=";
            bool starts = depth == 0 && current.Count > 0 && (token.Is("declare") || token.Is("print")
                || (token.Is("set") && !current[0].Is("update"))
                || (token.Is("select") && (assigns || current[0].Is("declare") || current[0].Is("set") || current[0].Is("print"))));
            if (starts || (depth == 0 && token.Text == ";"))
            {
                if (current.Count > 0)
                {
                    statements.Add(current);
                }
                current = new List<Token>();
            }
            if (depth == 0 && token.Text == ";")
            {
                continue;
            }
            depth += token.Text == "(" ? 1 : token.Text == ")" ? -1 : 0;
            current.Add(token);
        }
        if (current.Count > 0)
        {
            statements.Add(current);
        }
        return statements;
    }

    private static string Translate(List<Token> tokens)
    {
        int i = 0;
        return Sequence(tokens, ref i, null);
    }

    /// <summary>
    /// The SQLite text of tokens up to close (")" or "end"). A '+' takes as its left operand the
    /// arithmetic run before it and as its right the next operand with any '*', '/' or '%' after it.
    /// </summary>
    private static string Sequence(List<Token> tokens, ref int i, string? close)
    {
        var pieces = new List<string>();
        int runStart = 0;
        bool afterOperand = false, afterArithmetic = false;
        while (i < tokens.Count && (close == null || !tokens[i].Is(close)))
        {
            Token token = tokens[i];
            if (token.Text == "+" && afterOperand)
            {
                string left = string.Concat(pieces.Skip(runStart)).Trim();
                pieces.RemoveRange(runStart, pieces.Count - runStart);
                i++;
                string right = Operand(tokens, ref i);
                while (i < tokens.Count && tokens[i].Text is "*" or "/" or "%")
                {
                    right += tokens[i++].Text + Operand(tokens, ref i);
                }
                pieces.Add(" tsql_plus(" + left + ", " + right.Trim() + ")");
            }
            else if (token.Text is "-" or "*" or "/" or "%" && afterOperand)
            {
                pieces.Add(Emit(tokens[i++]));
                afterOperand = false;
                afterArithmetic = true;
            }
            else if (char.IsLetterOrDigit(token.Text[0]) && !Keywords.Contains(token.Text) || token.Text[0] is '_' or '@' or '\'' or '[' or '"' or '(' or '-' or '+')
            {
                if (!afterArithmetic)
                {
                    runStart = pieces.Count;
                }
                pieces.Add(Operand(tokens, ref i));
                afterOperand = true;
                afterArithmetic = false;
            }
            else
            {
                pieces.Add(Emit(tokens[i++]));
                afterOperand = afterArithmetic = false;
            }
        }
        return string.Concat(pieces);
    }

    /// <summary>One operand: a group, a CASE … END, a function call, or a single token.</summary>
    private static string Operand(List<Token> tokens, ref int i)
    {
        Token token = tokens[i++];
        if (token.Text is "-" or "+" && i < tokens.Count)
        {
            return Emit(token) + Operand(tokens, ref i);
        }
        if (token.Is("case"))
        {
            string body = Sequence(tokens, ref i, "end");
            return Emit(token) + body + (i < tokens.Count ? Emit(tokens[i++]) : "");
        }
        string text = Emit(token);
        if (token.Text == "(" || i < tokens.Count && tokens[i].Text == "(" && char.IsLetter(token.Text[0]))
        {
            if (token.Text != "(")
            {
                i++;
            }
            string inner = Sequence(tokens, ref i, ")");
            i++;
            // OBJECT_ID matches the bare object name only, so a schema-qualified name such as
            // 'dbo.Products' gives NULL here, unlike SQL Server.
            return token.Is("object_id") ? " (SELECT id FROM sysobjects WHERE name = " + inner.Trim() + ")" : (token.Text == "(" ? text : text + "(") + inner + ")";
        }
        return text;
    }

    private static string Emit(Token token) => (token.Space ? " " : "") + (token.Is("sys.columns") ? "sys_columns" : token.Is("sys.types") ? "sys_types" : token.Text);
}
