/*
 * Loads one quest file and reports its problems at the line and column where they were written.
 * Load keeps the source split into lines and parses a single JSON value with comments skipped,
 * line info kept and duplicate keys rejected; syntax errors go through Broken with their message
 * reworded by Plain. Afterwards callers set QuestId and use Error or Warn, which place a token
 * with Pos and add the entry to the shared DiagnosticList. Pos reads the lines kept by the last
 * Load, so Load has to run first.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// One <c>.quest.json</c> file, read with <b>Newtonsoft.Json</b>: comments
    /// are skipped, a key written twice in one block is an error, and every
    /// token keeps its line and column so that each problem is reported where
    /// it was written.
    internal sealed class JsonContext
    {
        /// <summary>
        /// Set by Load; while empty, Pos falls back to the reader's own position because every line
        /// number is out of range.
        /// </summary>
        string[] _lines = new string[0];
        internal readonly string File;
        internal readonly DiagnosticList Diagnostics;
        /// <summary>
        /// Added to diagnostics raised through Error and Warn; syntax errors from Broken carry no
        /// quest id.
        /// </summary>
        internal string QuestId;

        internal JsonContext(string file, DiagnosticList diagnostics)
        {
            File = file;
            Diagnostics = diagnostics;
        }

        /// Parse <paramref name="text"/>. Returns false - with the problem
        /// already in <see cref="Diagnostics"/> - if it is not one value. An
        /// empty file is not a problem: it returns true with no root.
        internal bool Load(string text, out JToken root)
        {
            // Null is read as an empty file.
            text = text ?? "";
            _lines = text.Split('\n');
            root = null;
            try
            {
                // Date-like strings stay strings and decimals are read as double rather than being
                // converted.
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    JsonLoadSettings settings = new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Load,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    };
                    // Skip the comments before the value.
                    do
                    {
                        // Reaching the end with nothing but comments means an empty file: true
                        // with a null root.
                        if (!reader.Read()) return true;
                    }
                    while (reader.TokenType == JsonToken.Comment);

                    root = JToken.Load(reader, settings);
                    // Trailing comments are allowed; any other token after the value is an error
                    // at that token, and the root is cleared.
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                        {
                            Broken(reader.LineNumber, reader.LinePosition,
                                "there is more after the end of the first value: a file holds one");
                            root = null;
                            return false;
                        }
                    }
                }
            }
            catch (JsonReaderException readerError)
            {
                Broken(readerError.LineNumber, readerError.LinePosition, Plain(readerError.Message));
                root = null;
                return false;
            }
            return true;
        }

        void Broken(int line, int column, string why)
        {
            // A reported line or column below 1 becomes 1.
            Diagnostics.Error(new SourcePos(File, Math.Max(1, line), Math.Max(1, column)), null,
                "the file is not valid JSON: " + why);
        }

        /// The reader's message without its location, reworded where it is one
        /// of the known ones; the rest fall through untouched.
        static string Plain(string message)
        {
            // Cuts the reader's trailing location text (" Path '…', line …, position …") so only
            // the reason remains.
            string text = message ?? "";
            int location = text.IndexOf(" Path '", StringComparison.Ordinal);
            if (location > 0) text = text.Substring(0, location);

            if (text.StartsWith("Property with the name '", StringComparison.Ordinal))
            {
                // "Property with the name 'title' already exists in the current JSON object."
                // becomes "'title' appears twice in this block"; an empty name falls through
                // unchanged.
                int quote = text.LastIndexOf("' already exists", StringComparison.Ordinal);
                if (quote > "Property with the name '".Length)
                    return "'" + text.Substring("Property with the name '".Length, quote - "Property with the name '".Length) + "' appears twice in this block";
            }
            if (text.StartsWith("Additional text encountered", StringComparison.Ordinal))
                return "there is more after the end of the first value: a file holds one";
            if (text.StartsWith("After parsing a value", StringComparison.Ordinal))
                return "a ',' or a closing bracket is missing before this";
            if (text.StartsWith("Unterminated string", StringComparison.Ordinal))
                return "a text is missing its closing quote";
            if (text.StartsWith("Unexpected character encountered while parsing value", StringComparison.Ordinal))
                return "a value was expected here (is a text missing its quotes?)";
            if (text.IndexOf("is not valid for closing", StringComparison.Ordinal) >= 0)
                return "the brackets do not match: { closes with } and [ with ]";
            if (text.StartsWith("Unexpected end", StringComparison.Ordinal)
                || text.StartsWith("Error reading", StringComparison.Ordinal))
                return "the file ends too early (is a bracket not closed?)";
            // Unknown messages are returned with only their location removed.
            return text;
        }

        /// The 1-based position of a node. The reader reports where a token
        /// ends, so for a value or a property the start is found again on the
        /// source line; other containers keep the reader's position.
        internal SourcePos Pos(JToken node)
        {
            IJsonLineInfo info = node;
            // A node without line info gets position 0:0.
            if (info == null || !info.HasLineInfo()) return new SourcePos(File, 0, 0);
            int line = info.LineNumber;
            int column = info.LinePosition;
            // A line number outside the kept lines, or a container other than a property, keeps
            // the reader's position.
            if (line < 1 || line > _lines.Length || (node is JContainer && !(node is JProperty)))
                return new SourcePos(File, line, column);

            string text = _lines[line - 1];
            // Index of the token's last character. For the line  "name": "Bob", the value ends at
            // column 15, so start is 14, the closing quote.
            int start = Math.Min(column, text.Length) - 1;   // 0-based
            // A property's cursor is past its colon: step back onto the key.
            if (node is JProperty)
            {
                while (start > 0 && (text[start] == ':' || char.IsWhiteSpace(text[start]))) start--;
            }

            // A quoted token is scanned back to its opening quote: in the examples above, the
            // value starts at column 11 and the key at column 3.
            if (start >= 0 && (text[start] == '"' || text[start] == '\''))
            {
                char quote = text[start];
                for (int q = start - 1; q >= 0; q--)
                {
                    if (text[q] != quote) continue;
                    int slashes = 0;
                    while (q - 1 - slashes >= 0 && text[q - 1 - slashes] == '\\') slashes++;
                    // An even number of backslashes before a quote means the quote is not escaped.
                    if (slashes % 2 == 0) return new SourcePos(File, line, q + 1);   // now 1-based
                }
            }
            else
            {
                while (start > 0 && " \t,:[{".IndexOf(text[start - 1]) < 0) start--;
            }
            // On an empty line start is -1, which becomes column 1.
            return new SourcePos(File, line, Math.Max(0, start) + 1);   // now 1-based
        }

        /// <summary>
        /// Reports against the node's start and the current quest id.
        /// </summary>
        internal void Error(JToken node, string message)
        {
            Diagnostics.Error(Pos(node), QuestId, message);
        }

        /// <summary>
        /// Same as Error, as a warning.
        /// </summary>
        internal void Warn(JToken node, string message)
        {
            Diagnostics.Warn(Pos(node), QuestId, message);
        }
    }
}
