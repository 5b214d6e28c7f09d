/*
 * Stand-in for Microsoft SQL Server: turns a T-SQL batch into SQLite statements with their
 * parameters. EXEC sp_executesql N'...', N'@p type,...', @p=value,... runs its statement with those
 * parameters; DECLARE @p type and SET @p = value make parameters for the statements after them.
 * Each statement is rewritten where SQLite lacks the T-SQL: TOP n, N'...' literals, DELETE without
 * FROM, OFFSET n ROWS FETCH NEXT m ROWS ONLY, ISNULL, LEN, DATALENGTH (two bytes a character, as
 * for nvarchar) and @@version. Dates are kept as text in SQL Server's unseparated form (yyyyMMdd,
 * with HH:mm:ss:fff when there is a time), which sorts as the dates do: CREATE and ALTER give each
 * column of a date or time type text affinity, where SQLite's numeric one would keep a date without
 * a time as an integer, sorted before every text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

internal record Statement(string Sql, Dictionary<string, object> Parameters);

internal static class TSql
{
    private record Token(char Kind, string Text);

    private static readonly Regex TokenPattern = new(
        @"(?<s>\s+|--[^\n]*|/\*.*?\*/)|(?<l>[Nn]?'(?:[^']|'')*')|(?<q>""(?:[^""]|"""")*""|\[(?:[^\]]|\]\])*\])|(?<v>@@?[\w$#@]*)|(?<n>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)|(?<w>[A-Za-z_#][\w$#]*)|(?<y>.)",
        RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly string[] DateFormats =
    {
        "yyyyMMdd", "yyyyMMdd HH:mm:ss:fff", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd HH:mm"
    };

    private static List<Token> Tokenize(string sql)
    {
        return TokenPattern.Matches(sql)
            .Select(m => new Token("slqvnwy".First(kind => m.Groups[kind.ToString()].Success), m.Value))
            .ToList();
    }

    private static bool Is(Token token, params string[] words)
    {
        return token != null && token.Kind == 'w' && words.Any(x => x.Equals(token.Text, StringComparison.OrdinalIgnoreCase));
    }

    private static string Unquote(string literal)
    {
        var start = literal.IndexOf('\'');
        return literal.Substring(start + 1, literal.Length - start - 2).Replace("''", "'");
    }

    public static List<Statement> Prepare(string batch, Dictionary<string, object> parameters)
    {
        var significant = Tokenize(batch).Where(x => x.Kind != 's').ToList();
        if (significant.Count >= 3 && Is(significant[0], "EXEC", "EXECUTE") && Is(significant[1], "sp_executesql"))
        {
            var inner = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            var types = significant.Count > 4 ? Declarations(Unquote(significant[4].Text)) : new Dictionary<string, string>();
            // Values after the declaration string must be literals, which may be negative, taken
            // in order as @name = value. A variable or an expression given as a value, which SQL
            // Server accepts, is not evaluated.
            for (var i = 5; i + 3 < significant.Count && significant[i].Text == ","; )
            {
                var name = significant[i + 1].Text;
                var negative = significant[i + 3].Text == "-";
                var value = significant[i + (negative ? 4 : 3)].Text;
                inner[name] = Typed((negative ? "-" : "") + value, types[name]);
                i += negative ? 5 : 4;
            }
            return Prepare(Unquote(significant[2].Text), inner);
        }

        var variables = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
        var declared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var statements = new List<Statement>();
        foreach (var statement in Split(Tokenize(batch)))
        {
            var words = statement.Where(x => x.Kind != 's').ToList();
            if (words.Count >= 3 && Is(words[0], "DECLARE"))
            {
                foreach (var declaration in Declarations(string.Concat(statement.SkipWhile(x => !Is(x, "DECLARE")).Skip(1).Select(x => x.Text))))
                {
                    declared[declaration.Key] = declaration.Value;
                }
                continue;
            }
            if (words.Count >= 4 && Is(words[0], "SET") && words[1].Kind == 'v' && words[2].Text == "=")
            {
                // SET joins the rest of the statement into one literal of the declared type. It
                // does not evaluate expressions or read other variables as SQL Server does.
                variables[words[1].Text] = Typed(string.Concat(words.Skip(3).Select(x => x.Text)), declared[words[1].Text]);
                continue;
            }
            var sql = Rewrite(statement);
            // Every other @@ function, such as @@ROWCOUNT or @@IDENTITY, is taken as a variable
            // here. Unless the caller passed a parameter of that name, the statement fails with
            // the undeclared-variable error instead of returning SQL Server's value.
            var used = Tokenize(sql).Where(x => x.Kind == 'v').Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase);
            statements.Add(new Statement(sql, used.ToDictionary(x => x, x => variables.TryGetValue(x, out var value)
                ? value : throw new KeyNotFoundException("Must declare the scalar variable \"" + x + "\"."))));
        }
        return statements;
    }

    /// <summary>
    /// "@A int,@B numeric(19,6)" gives @A: int and @B: numeric(19,6).
    /// </summary>
    private static Dictionary<string, string> Declarations(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var depth = 0;
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || (text[i] == ',' && depth == 0))
            {
                var parts = text.Substring(start, i - start).Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    result[parts[0]] = parts[1].Trim();
                }
                start = i + 1;
            }
            else if (text[i] == '(')
            {
                depth++;
            }
            else if (text[i] == ')')
            {
                depth--;
            }
        }
        return result;
    }

    private static object Typed(string literal, string type)
    {
        literal = literal.Trim();
        if (literal.Equals("NULL", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var text = literal.EndsWith('\'') ? Unquote(literal) : literal;
        type = type.ToUpperInvariant();
        if (type.Contains("INT") || type == "BIT")
        {
            return long.Parse(text, CultureInfo.InvariantCulture);
        }
        if (type.Contains("NUMERIC") || type.Contains("DECIMAL") || type.Contains("FLOAT") || type.Contains("REAL") || type.Contains("MONEY"))
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
        if (type.Contains("DATE") || type.Contains("TIME"))
        {
            return ParseDate(text);
        }
        return text;
    }

    public static DateTime ParseDate(string text)
    {
        return DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    public static object ToSqlite(object value)
    {
        return value switch
        {
            null => DBNull.Value,
            DateTime date => date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : date.ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture),
            decimal number => (double)number,
            float number => (double)number,
            bool flag => flag ? 1 : 0,
            _ => value
        };
    }

    private static IEnumerable<List<Token>> Split(List<Token> tokens)
    {
        var statement = new List<Token>();
        foreach (var token in tokens.Append(new Token('y', ";")))
        {
            if (token.Text != ";")
            {
                statement.Add(token);
                continue;
            }
            if (statement.Any(x => x.Kind != 's'))
            {
                yield return statement;
            }
            statement = new List<Token>();
        }
    }

    private static string Rewrite(List<Token> statement)
    {
        var tokens = statement.Where(x => x.Kind != 's' || !x.Text.TrimStart().StartsWith("-") && !x.Text.StartsWith("/*")).ToList();
        var output = new List<string>();
        var limits = new Dictionary<int, string>();
        var depth = 0;
        var definition = Is(tokens.FirstOrDefault(x => x.Kind != 's'), "CREATE", "ALTER");
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var next = Next(tokens, i);
            var text = token.Text;
            if (token.Kind == 'l')
            {
                text = text[0] == '\'' ? text : text.Substring(1);
            }
            else if (token.Kind == 'v' && text.Equals("@@version", StringComparison.OrdinalIgnoreCase))
            {
                text = "'" + Program.Version.Replace("'", "''") + "'";
            }
            else if (token.Text == "(")
            {
                depth++;
            }
            else if (token.Text == ")")
            {
                if (limits.Remove(depth, out var limit))
                {
                    output.Add(limit);
                }
                depth--;
            }
            else if (Is(token, "ISNULL", "LEN", "DATALENGTH") && next >= 0 && tokens[next].Text == "(")
            {
                // SQLite's LENGTH counts trailing spaces, which SQL Server's LEN leaves out, so
                // the two differ on such values.
                text = Is(token, "ISNULL") ? "IFNULL" : Is(token, "LEN") ? "LENGTH" : "2*LENGTH";
            }
            else if (definition && Is(token, "DATE", "DATETIME", "DATETIME2", "SMALLDATETIME", "DATETIMEOFFSET", "TIME"))
            {
                text += " TEXT";
            }
            else if (Is(token, "DELETE") && !Is(tokens.ElementAtOrDefault(next), "FROM"))
            {
                text += " FROM";
            }
            else if (Is(token, "TOP") && next >= 0)
            {
                var count = tokens[next].Text == "(" ? Next(tokens, next) : next;
                limits[depth] = " LIMIT " + tokens[count].Text;
                i = tokens[next].Text == "(" ? Next(tokens, count) : count;
                continue;
            }
            else if (Is(token, "OFFSET") && next >= 0 && tokens[next].Kind == 'n')
            {
                // OFFSET n ROWS [FETCH NEXT m ROWS ONLY]
                var last = Next(tokens, next);
                var take = "-1";
                if (Is(tokens.ElementAtOrDefault(Next(tokens, last)), "FETCH"))
                {
                    var count = Next(tokens, Next(tokens, Next(tokens, last)));
                    take = tokens[count].Text;
                    last = Next(tokens, Next(tokens, count));
                }
                output.Add("LIMIT " + take + " OFFSET " + tokens[next].Text);
                i = last;
                continue;
            }
            output.Add(text);
        }
        if (limits.Remove(0, out var outer))
        {
            output.Add(outer);
        }
        return string.Concat(output);
    }

    private static int Next(List<Token> tokens, int index)
    {
        for (var i = index + 1; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != 's')
            {
                return i;
            }
        }
        return -1;
    }
}
