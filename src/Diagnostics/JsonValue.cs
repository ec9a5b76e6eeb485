/*
 * A small JSON tree: null, booleans, numbers, strings, arrays and objects whose members keep their
 * insertion order. Parse reads strict JSON text (no comments, no trailing commas, no duplicate
 * member names, nesting bounded by maxDepth) and ToJson writes it back, compact or indented. Every
 * malformed text or wrongly typed read fails with a FormatException, which the profile, contract
 * and save-metadata readers turn into their own errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TitanWorlds.Diagnostics
{
    /// <summary>
    /// Each node stores its kind and one payload: a flag, text, a number, or item and member lists.
    /// Both lists exist on every node, but only the matching kind uses them. Numbers keep their
    /// source text next to the parsed double, so `Write` gives back the same token and `AsLong` can
    /// check the digits themselves. `Parse` gives the text to one nested `Parser`, whose shared
    /// `Position` moves forward through recursive `ReadValue`, `ReadObject` and `ReadArray` calls,
    /// each container adding one to the depth. `Write` recurses the same way and indents two spaces
    /// per level.
    /// </summary>
    public sealed class JsonValue
    {
        public enum Kind { Null, Bool, Number, String, Array, Object }

        /// <summary>
        /// Containers are checked while the depth is still below this limit, so up to 64 nested
        /// levels parse and the 65th throws.
        /// </summary>
        private const int DefaultMaximumDepth = 64;
        private bool _bool;
        /// <summary>
        /// Holds the content of a String node and the number text of a Number node.
        /// </summary>
        private string _text;

        private JsonValue(Kind type) { Type = type; }

        public Kind Type { get; }
        public double NumberValue { get; private set; }
        /// <summary>
        /// Gives null for any other kind, while `AsString` throws.
        /// </summary>
        public string StringValue => Type == Kind.String ? _text : null;
        public List<JsonValue> Items { get; } = new List<JsonValue>();
        public List<KeyValuePair<string, JsonValue>> Members { get; } = new List<KeyValuePair<string, JsonValue>>();

        public static JsonValue Null() => new JsonValue(Kind.Null);
        public static JsonValue Bool(bool value) => new JsonValue(Kind.Bool) { _bool = value };
        /// <summary>
        /// A null string becomes a Null node, not a String node.
        /// </summary>
        public static JsonValue String(string value) => value == null ? Null() : new JsonValue(Kind.String) { _text = value };
        public static JsonValue Object() => new JsonValue(Kind.Object);

        public static JsonValue Array(List<JsonValue> items = null)
        {
            var result = new JsonValue(Kind.Array);
            if (items != null) result.Items.AddRange(items);
            return result;
        }

        /// <summary>
        /// The text keeps every digit, so `AsLong` returns the exact value even where the double is
        /// rounded: 9007199254740993 is stored as the double 9007199254740992, but its text keeps
        /// the final 3.
        /// </summary>
        public static JsonValue Number(long value) => new JsonValue(Kind.Number) { NumberValue = value, _text = value.ToString(CultureInfo.InvariantCulture) };
        /// <summary>Written as the widened double, so a reader gets exactly the float's value back.</summary>
        public static JsonValue Number(float value) => Number((double)value);
        /// <summary>
        /// "R" writes 3.0 as "3", so `AsLong` accepts it. It writes 1e20 as "1E+20", which is valid
        /// JSON that `AsLong` rejects.
        /// </summary>
        public static JsonValue Number(double value) => Number(value, value.ToString("R", CultureInfo.InvariantCulture));

        private static JsonValue Number(double value, string text)
        {
            // Throws `ArgumentOutOfRangeException`, not `FormatException`, because this is a
            // building error and not a reading error.
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value), "JSON numbers must be finite.");
            return new JsonValue(Kind.Number) { NumberValue = value, _text = text };
        }

        /// <summary>Adds an object member and returns this object, so members chain.</summary>
        public JsonValue Add(string name, JsonValue value)
        {
            if (Type != Kind.Object) throw new InvalidOperationException("Members can only be added to a JSON object.");
            // `Has` scans every member, so each `Add` costs time linear in the member count. A
            // null value is stored as a Null node.
            if (Has(name)) throw new ArgumentException("Duplicate JSON member " + name + ".", nameof(name));
            Members.Add(new KeyValuePair<string, JsonValue>(name, value ?? Null()));
            return this;
        }

        public bool Has(string name) => TryGet(name, out _);

        /// <summary>
        /// On a non-object this returns false instead of throwing. Names are compared ordinally,
        /// and the first match wins.
        /// </summary>
        public bool TryGet(string name, out JsonValue value)
        {
            if (Type == Kind.Object)
            {
                foreach (var member in Members)
                {
                    if (member.Key == name) { value = member.Value; return true; }
                }
            }
            value = null;
            return false;
        }

        public JsonValue Get(string name)
        {
            // Both failures use `FormatException`, so callers that read a document handle a wrong
            // type and a missing member the same way.
            if (Type != Kind.Object) throw new FormatException("A JSON object is required to read " + name + ".");
            if (!TryGet(name, out JsonValue value)) throw new FormatException("The JSON member " + name + " is missing.");
            return value;
        }

        public bool AsBool()
        {
            if (Type != Kind.Bool) throw new FormatException("A JSON boolean is required.");
            return _bool;
        }

        public string AsString()
        {
            if (Type != Kind.String) throw new FormatException("A JSON string is required.");
            return _text;
        }

        public double AsDouble()
        {
            if (Type != Kind.Number) throw new FormatException("A JSON number is required.");
            return NumberValue;
        }

        public long AsLong()
        {
            // The kept text is parsed, not the double, so "2.0", "1e3" and anything beyond the
            // range of long fail even when the value is whole. Only a leading sign is allowed.
            if (Type != Kind.Number || !long.TryParse(_text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
                throw new FormatException("A JSON integer is required.");
            return value;
        }

        public int AsInt()
        {
            long value = AsLong();
            // For example, 3000000000 passes `AsLong` but fails here.
            if (value < int.MinValue || value > int.MaxValue) throw new FormatException("The JSON integer is out of range.");
            return (int)value;
        }

        public List<JsonValue> AsArray()
        {
            if (Type != Kind.Array) throw new FormatException("A JSON array is required.");
            return Items;
        }

        public int[] AsIntArrayOrNull()
        {
            // A Null node gives null and an empty array gives an empty result. Any item that is
            // not an in-range integer throws `FormatException`.
            if (Type == Kind.Null) return null;
            List<JsonValue> items = AsArray();
            var result = new int[items.Count];
            for (int i = 0; i < result.Length; i++) result[i] = items[i].AsInt();
            return result;
        }

        public string ToJson(bool indented)
        {
            var builder = new StringBuilder();
            Write(builder, indented, 0);
            return builder.ToString();
        }

        public override string ToString() => ToJson(false);

        private void Write(StringBuilder builder, bool indented, int depth)
        {
            switch (Type)
            {
                case Kind.Null: builder.Append("null"); return;
                case Kind.Bool: builder.Append(_bool ? "true" : "false"); return;
                // The stored text is written unchanged, so a parsed "1.50" is written back as
                // "1.50", not "1.5".
                case Kind.Number: builder.Append(_text); return;
                case Kind.String: WriteString(builder, _text); return;
            }
            bool isObject = Type == Kind.Object;
            int count = isObject ? Members.Count : Items.Count;
            builder.Append(isObject ? '{' : '[');
            for (int i = 0; i < count; i++)
            {
                // When indented, the comma comes first and the line break follows it.
                if (i > 0) builder.Append(',');
                if (indented) NewLine(builder, depth + 1);
                if (isObject)
                {
                    WriteString(builder, Members[i].Key);
                    builder.Append(indented ? ": " : ":");
                    Members[i].Value.Write(builder, indented, depth + 1);
                }
                else Items[i].Write(builder, indented, depth + 1);
            }
            // An empty container is written as "{}" or "[]" with no line break, even when
            // indented.
            if (indented && count > 0) NewLine(builder, depth);
            builder.Append(isObject ? '}' : ']');
        }

        /// <summary>
        /// Uses only '\n' as the line ending, whatever the platform.
        /// </summary>
        private static void NewLine(StringBuilder builder, int depth) => builder.Append('\n').Append(' ', depth * 2);

        internal static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }

        public static JsonValue Parse(string text) => Parse(text, DefaultMaximumDepth);

        public static JsonValue Parse(string text, int maxDepth)
        {
            // Null input fails with the same exception type as malformed text.
            if (text == null) throw new FormatException("No JSON text was given.");
            var parser = new Parser(text, maxDepth);
            JsonValue value = parser.ReadValue(0);
            parser.SkipWhitespace();
            // Only whitespace may follow the value. "1 2" fails at offset 2.
            if (parser.Position != text.Length) throw parser.Error("unexpected text after the JSON value");
            return value;
        }

        private sealed class Parser
        {
            private readonly string _text;
            private readonly int _maxDepth;
            internal int Position;

            internal Parser(string text, int maxDepth) { _text = text; _maxDepth = maxDepth; }

            /// <summary>
            /// Returns the exception rather than throwing it, so each caller writes `throw
            /// Error(...)`. The offset is the position at the moment of the call.
            /// </summary>
            internal FormatException Error(string message) => new FormatException("Invalid JSON at offset " + Position + ": " + message + ".");

            /// <summary>
            /// Skips only the four JSON whitespace characters, so other Unicode spaces are treated
            /// as bad text.
            /// </summary>
            internal void SkipWhitespace()
            {
                while (Position < _text.Length && (_text[Position] == ' ' || _text[Position] == '\t' || _text[Position] == '\n' || _text[Position] == '\r')) Position++;
            }

            /// <summary>
            /// Every structural read goes through here, so whitespace is allowed between any two
            /// tokens and running out of text always fails with the same message.
            /// </summary>
            private char Peek()
            {
                SkipWhitespace();
                if (Position >= _text.Length) throw Error("unexpected end of text");
                return _text[Position];
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw Error("'" + c + "' expected");
                Position++;
            }

            internal JsonValue ReadValue(int depth)
            {
                char c = Peek();
                if (c == '{' || c == '[')
                {
                    // The check uses the depth before this container is counted. The container's
                    // contents are then read at the new depth.
                    if (depth >= _maxDepth) throw Error("nesting is deeper than " + _maxDepth);
                    return c == '{' ? ReadObject(depth + 1) : ReadArray(depth + 1);
                }
                if (c == '"') return String(ReadString());
                if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                if (Literal("true")) return Bool(true);
                if (Literal("false")) return Bool(false);
                if (Literal("null")) return Null();
                throw Error("a JSON value expected");
            }

            private bool Literal(string word)
            {
                // Only the literal's own letters are checked, so "truex" reads `true` and then
                // fails on the leftover "x" as unexpected text.
                if (string.CompareOrdinal(_text, Position, word, 0, word.Length) != 0) return false;
                Position += word.Length;
                return true;
            }

            private JsonValue ReadObject(int depth)
            {
                // Skips the '{' that `ReadValue` has already peeked.
                Position++;
                var result = Object();
                if (Peek() == '}') { Position++; return result; }
                while (true)
                {
                    // After a comma a name must follow, so a trailing comma such as {"a":1,} fails
                    // here.
                    if (Peek() != '"') throw Error("a member name expected");
                    string name = ReadString();
                    // The duplicate check runs before the value is read, so the error offset
                    // points just past the repeated name.
                    if (result.Has(name)) throw Error("duplicate member " + name);
                    Expect(':');
                    result.Members.Add(new KeyValuePair<string, JsonValue>(name, ReadValue(depth)));
                    char c = Peek();
                    // The separator is consumed before it is tested, so an error here reports the
                    // offset just after the bad character.
                    Position++;
                    if (c == '}') return result;
                    if (c != ',') throw Error("',' or '}' expected");
                }
            }

            private JsonValue ReadArray(int depth)
            {
                Position++;
                var result = Array();
                if (Peek() == ']') { Position++; return result; }
                while (true)
                {
                    // After a comma a value must follow, so [1,] fails inside `ReadValue` with "a
                    // JSON value expected".
                    result.Items.Add(ReadValue(depth));
                    char c = Peek();
                    Position++;
                    if (c == ']') return result;
                    if (c != ',') throw Error("',' or ']' expected");
                }
            }

            private string ReadString()
            {
                // Skips the opening quote.
                Position++;
                var builder = new StringBuilder();
                while (true)
                {
                    if (Position >= _text.Length) throw Error("unterminated string");
                    char c = _text[Position++];
                    if (c == '"') return builder.ToString();
                    // Raw control characters must be escaped, which matches the strings
                    // `WriteString` writes.
                    if (c < ' ') throw Error("control character in string");
                    if (c != '\\') { builder.Append(c); continue; }
                    if (Position >= _text.Length) throw Error("unterminated escape");
                    char e = _text[Position++];
                    switch (e)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            // Short-circuiting means `Substring` runs only when four characters
                            // remain. Each escape adds one UTF-16 unit, so two escaped surrogate
                            // halves rebuild one character, and a lone surrogate is kept as it is.
                            if (Position + 4 > _text.Length || !int.TryParse(_text.Substring(Position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                                throw Error("invalid unicode escape");
                            builder.Append((char)code);
                            Position += 4;
                            break;
                        default: throw Error("invalid escape");
                    }
                }
            }

            private JsonValue ReadNumber()
            {
                int start = Position;
                if (_text[Position] == '-') Position++;
                int digits = Digits();
                // `Position - digits` is the first digit, so "0" and "-0" pass while "01", "-" and
                // "-01" fail.
                if (digits == 0 || (digits > 1 && _text[Position - digits] == '0')) throw Error("invalid number");
                if (Position < _text.Length && _text[Position] == '.')
                {
                    Position++;
                    if (Digits() == 0) throw Error("invalid fraction");
                }
                if (Position < _text.Length && (_text[Position] == 'e' || _text[Position] == 'E'))
                {
                    Position++;
                    if (Position < _text.Length && (_text[Position] == '+' || _text[Position] == '-')) Position++;
                    if (Digits() == 0) throw Error("invalid exponent");
                }
                // The token has already been checked against the JSON number grammar before it is
                // parsed.
                string token = _text.Substring(start, Position - start);
                double value = double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
                // A value that parses to infinity is rejected, which keeps the tree finite like
                // the factory methods. An underflow to zero keeps its original text.
                if (double.IsInfinity(value)) throw Error("number out of range");
                return new JsonValue(Kind.Number) { NumberValue = value, _text = token };
            }

            private int Digits()
            {
                int start = Position;
                while (Position < _text.Length && _text[Position] >= '0' && _text[Position] <= '9') Position++;
                return Position - start;
            }
        }
    }
}
