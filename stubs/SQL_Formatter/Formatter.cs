// Stand-in for SQL_Formatter's Formatter: lays out T-SQL with the SQL Server script parser and
// generator (Microsoft.SqlServer.TransactSql.ScriptDom). Text that doesn't parse comes back
// unchanged. Options are "Name=Value" pairs separated by ';':
//   LeadingJoins   true: each JOIN starts a new line (the default)
//   RemoveComments true: comments are dropped; false (the default): comments between statements
//                  are kept on their own lines, and a statement with a comment inside it is kept
//                  as written, since the generator can't place comments inside a statement
//   LeadingCommas  lists are laid out with trailing commas, the only layout the generator has.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SQL_Formatter
{
    /// <summary>
    /// Format turns the options into a case-insensitive dictionary and parses the whole text. It
    /// then either regenerates the tree in one pass, or hands it to FormatKeepingComments, which
    /// walks the batches and statements by token index. In that walk, the index just after each
    /// statement is where the next comment scan starts, and GO is written between batches.
    /// </summary>
    public class Formatter
    {
        public string Format(string sql, string options)
        {
            Dictionary<string, string> settings = ParseOptions(options);
            bool leadingJoins = GetBool(settings, "LeadingJoins", true);
            bool removeComments = GetBool(settings, "RemoveComments", false);

            TSqlFragment tree;
            using (var reader = new StringReader(sql))
            {
                tree = new TSql170Parser(true).Parse(reader, out IList<ParseError> errors);
                if (errors.Count > 0)
                {
                    return sql;
                }
            }

            var generator = new Sql170ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = KeywordCasing.Uppercase,
                NewLineBeforeJoinClause = leadingJoins
            });

            if (removeComments)
            {
                generator.GenerateScript(tree, out string script);
                return script.Trim();
            }
            return FormatKeepingComments((TSqlScript)tree, generator);
        }

        private static string FormatKeepingComments(TSqlScript script, SqlScriptGenerator generator)
        {
            IList<TSqlParserToken> tokens = script.ScriptTokenStream;
            var output = new StringBuilder();
            int next = 0;

            for (int b = 0; b < script.Batches.Count; b++)
            {
                TSqlBatch batch = script.Batches[b];
                if (b > 0)
                {
                    AppendComments(output, tokens, next, batch.FirstTokenIndex);
                    output.AppendLine("GO");
                }
                foreach (TSqlStatement statement in batch.Statements)
                {
                    AppendComments(output, tokens, next, statement.FirstTokenIndex);
                    if (HasComment(tokens, statement.FirstTokenIndex, statement.LastTokenIndex + 1))
                    {
                        for (int i = statement.FirstTokenIndex; i <= statement.LastTokenIndex; i++)
                        {
                            output.Append(tokens[i].Text);
                        }
                        output.AppendLine();
                    }
                    else
                    {
                        generator.GenerateScript(statement, out string text);
                        output.AppendLine(text.Trim());
                    }
                    next = statement.LastTokenIndex + 1;
                }
            }
            AppendComments(output, tokens, next, tokens.Count);
            return output.ToString().TrimEnd();
        }

        private static bool HasComment(IList<TSqlParserToken> tokens, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (IsComment(tokens[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private static void AppendComments(StringBuilder output, IList<TSqlParserToken> tokens, int from, int to)
        {
            for (int i = Math.Max(from, 0); i < to; i++)
            {
                if (IsComment(tokens[i]))
                {
                    output.AppendLine(tokens[i].Text.TrimEnd());
                }
            }
        }

        private static bool IsComment(TSqlParserToken token)
        {
            return token.TokenType == TSqlTokenType.SingleLineComment || token.TokenType == TSqlTokenType.MultilineComment;
        }

        private static Dictionary<string, string> ParseOptions(string options)
        {
            return (options ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static bool GetBool(Dictionary<string, string> settings, string name, bool defaultValue)
        {
            return settings.TryGetValue(name, out string value) && bool.TryParse(value, out bool parsed) ? parsed : defaultValue;
        }
    }
}
