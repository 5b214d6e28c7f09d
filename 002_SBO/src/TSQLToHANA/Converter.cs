/*
 * Turns SQL Server (T-SQL) text into HANA SQL that gives the same result. The text is read as a
 * list of tokens: string literals (N'' included), comments, @parameters and double-quoted
 * identifiers come through unchanged; [bracketed] and bare identifiers become double-quoted with
 * their case kept, because HANA folds unquoted names to upper case; keywords and function names
 * stay unquoted. ISNULL becomes IFNULL, GETDATE() CURRENT_TIMESTAMP, LEN and DATALENGTH LENGTH, a
 * dbo. qualifier is dropped, and a SELECT without FROM reads FROM DUMMY. The result depends on the
 * text alone, so callers may cache it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Elderix.TSQLToHANA
{
    public static class Converter
    {
        private enum TokenKind { Space, Comment, Literal, Word, Quoted, Bracketed, Variable, Number, Symbol }

        private class Token
        {
            public TokenKind Kind;
            public string Text;
            public int Depth;
        }

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASE", "COLLATE", "COMMIT",
            "CREATE", "CROSS", "DECLARE", "DEFAULT", "DELETE", "DESC", "DISTINCT", "DROP", "ELSE", "END", "ESCAPE",
            "EXCEPT", "EXISTS", "FETCH", "FIRST", "FROM", "FULL", "GROUP", "HAVING", "IN", "INNER", "INSERT",
            "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "LIMIT", "NEXT", "NOT", "NULL", "OFFSET", "ON",
            "ONLY", "OR", "ORDER", "OUTER", "OVER", "PARTITION", "PRIMARY", "RIGHT", "ROLLBACK", "ROW", "ROWS",
            "SELECT", "SET", "SOME", "TABLE", "THEN", "TOP", "TRANSACTION", "UNION", "UPDATE", "VALUES", "WHEN",
            "WHERE", "WITH", "TRUE", "FALSE", "DUMMY", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP",
            "CURRENT_USER", "CURRENT_SCHEMA"
        };

        /// <summary>
        /// Type names are keywords only after AS, as in CAST(x AS INT); elsewhere they are names.
        /// </summary>
        private static readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BIGINT", "BIT", "CHAR", "DATE", "DATETIME", "DECIMAL", "DOUBLE", "FLOAT", "INT", "INTEGER", "NCHAR",
            "NTEXT", "NUMERIC", "NVARCHAR", "REAL", "SMALLINT", "TEXT", "TIME", "TIMESTAMP", "TINYINT", "VARCHAR"
        };

        private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "IFNULL" }, { "LEN", "LENGTH" }, { "DATALENGTH", "LENGTH" }
        };

        /// <summary>
        /// Converts T-SQL text to HANA SQL.
        /// </summary>
        /// <param name="tsql">The SQL Server text; text that is already HANA comes through still valid.</param>
        /// <param name="quoteIdentifiers">Bare identifiers are double-quoted with their case kept; bracketed ones always are.</param>
        /// <param name="upperCaseIdentifiers">Quoted identifiers that the conversion writes are upper-cased, as HANA reads unquoted names.</param>
        public static string ConvertToHANA(string tsql, bool quoteIdentifiers, bool upperCaseIdentifiers = false)
        {
            if (string.IsNullOrEmpty(tsql))
            {
                return tsql;
            }

            var tokens = Tokenize(tsql);
            var fromDummyAfter = new HashSet<int>();
            for (var i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Kind == TokenKind.Word && tokens[i].Text.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    fromDummyAfter.Add(EndOfSelectWithoutFrom(tokens, i));
                }
            }

            var result = new StringBuilder();
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var next = NextSignificant(tokens, i);
                var text = token.Text;
                if ((token.Kind == TokenKind.Word || token.Kind == TokenKind.Bracketed) && next >= 0 && tokens[next].Text == "."
                    && string.Equals(token.Kind == TokenKind.Word ? text : text.Substring(1, text.Length - 2), "dbo", StringComparison.OrdinalIgnoreCase))
                {
                    text = "";
                    i = next;
                }
                else if (token.Kind == TokenKind.Bracketed)
                {
                    text = Quote(text.Substring(1, text.Length - 2).Replace("]]", "]"), upperCaseIdentifiers);
                }
                else if (token.Kind == TokenKind.Word && next >= 0 && tokens[next].Text == "(" && !PreviousWordIs(tokens, i, "INTO", "TABLE"))
                {
                    var close = NextSignificant(tokens, next);
                    string function;
                    if (text.Equals("GETDATE", StringComparison.OrdinalIgnoreCase) && close >= 0 && tokens[close].Text == ")")
                    {
                        text = "CURRENT_TIMESTAMP";
                        i = close;
                    }
                    else if (Functions.TryGetValue(text, out function))
                    {
                        text = function;
                    }
                }
                else if (token.Kind == TokenKind.Word && quoteIdentifiers && !Keywords.Contains(text)
                    && !(TypeNames.Contains(text) && PreviousWordIs(tokens, i, "AS")))
                {
                    text = Quote(text, upperCaseIdentifiers);
                }
                result.Append(text);
                if (fromDummyAfter.Contains(i))
                {
                    result.Append(" FROM DUMMY");
                }
            }
            return result.ToString();
        }

        private static string Quote(string name, bool upperCase)
        {
            return "\"" + (upperCase ? name.ToUpperInvariant() : name).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Tells a table followed by its column list (after INTO or TABLE) from a function, and a
        /// type (after AS) from a name.
        /// </summary>
        private static bool PreviousWordIs(List<Token> tokens, int index, params string[] words)
        {
            for (var i = index - 1; i >= 0; i--)
            {
                if (tokens[i].Kind == TokenKind.Space || tokens[i].Kind == TokenKind.Comment)
                {
                    continue;
                }
                return Array.Exists(words, word => tokens[i].Text.Equals(word, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        private static int NextSignificant(List<Token> tokens, int index)
        {
            for (var i = index + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != TokenKind.Space && tokens[i].Kind != TokenKind.Comment)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Looks for a FROM at the SELECT's own depth before its statement, subquery or set
        /// operand ends. Without one, gives the last significant token of the select list, else -1.
        /// </summary>
        private static int EndOfSelectWithoutFrom(List<Token> tokens, int select)
        {
            var depth = tokens[select].Depth;
            var last = select;
            for (var i = select + 1; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var word = token.Depth == depth && token.Kind == TokenKind.Word ? token.Text.ToUpperInvariant() : null;
                if (word == "FROM")
                {
                    return -1;
                }
                if (token.Depth < depth || token.Text == ";" || word == "UNION" || word == "EXCEPT" || word == "INTERSECT" || word == "SELECT")
                {
                    break;
                }
                if (token.Kind != TokenKind.Space && token.Kind != TokenKind.Comment)
                {
                    last = i;
                }
            }
            return last;
        }

        private static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var depth = 0;
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                TokenKind kind;
                if (char.IsWhiteSpace(c))
                {
                    kind = TokenKind.Space;
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                }
                else if (c == '-' && At(sql, i + 1) == '-')
                {
                    kind = TokenKind.Comment;
                    while (i < sql.Length && sql[i] != '\n') i++;
                }
                else if (c == '/' && At(sql, i + 1) == '*')
                {
                    kind = TokenKind.Comment;
                    var close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? sql.Length : close + 2;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    kind = TokenKind.Literal;
                    i = ReadQuoted(sql, c == '\'' ? i : i + 1, '\'');
                }
                else if (c == '"')
                {
                    kind = TokenKind.Quoted;
                    i = ReadQuoted(sql, i, '"');
                }
                else if (c == '[')
                {
                    kind = TokenKind.Bracketed;
                    i = ReadQuoted(sql, i, ']');
                }
                else if (c == '@')
                {
                    kind = TokenKind.Variable;
                    i++;
                    while (i < sql.Length && (IsWordChar(sql[i]) || sql[i] == '@')) i++;
                }
                else if (char.IsDigit(c))
                {
                    kind = TokenKind.Number;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    kind = TokenKind.Word;
                    i++;
                    while (i < sql.Length && IsWordChar(sql[i])) i++;
                }
                else
                {
                    kind = TokenKind.Symbol;
                    i++;
                    if (c == ')') depth--;
                }
                tokens.Add(new Token { Kind = kind, Text = sql.Substring(start, i - start), Depth = depth });
                if (c == '(' && kind == TokenKind.Symbol) depth++;
            }
            return tokens;
        }

        private static char At(string sql, int index)
        {
            return index < sql.Length ? sql[index] : '\0';
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
        }

        /// <summary>
        /// Reads up to the closing character, where a doubled closing character stands for itself;
        /// an unclosed text runs to the end.
        /// </summary>
        private static int ReadQuoted(string sql, int start, char close)
        {
            var i = start + 1;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (At(sql, i + 1) != close)
                    {
                        return i + 1;
                    }
                    i++;
                }
                i++;
            }
            return sql.Length;
        }
    }
}
