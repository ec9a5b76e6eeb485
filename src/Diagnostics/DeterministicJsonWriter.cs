/*
 * Writes compact JSON in exactly the order its calls are made: no whitespace, invariant number
 * text ("R" round-trip form), and the same escaping as JsonValue, so the same calls always give
 * the same bytes and a hash over them is stable. Numbers must be finite, except in a writer made
 * for diagnostics only, where a non-finite number is written as a string ("NaN", "Infinity") so a
 * failure report can still show the broken input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TitanWorlds.Diagnostics
{
    public sealed class DeterministicJsonWriter
    {
        private readonly StringBuilder _builder;
        private readonly bool _diagnosticsOnly;
        /// <summary>One entry per open object or array: true once it holds a value.</summary>
        private readonly Stack<bool> _hasValue = new Stack<bool>();
        private bool _afterName;

        public DeterministicJsonWriter(bool diagnosticsOnly) : this(1024, diagnosticsOnly) { }

        public DeterministicJsonWriter(int capacity, bool diagnosticsOnly)
        {
            _builder = new StringBuilder(capacity);
            _diagnosticsOnly = diagnosticsOnly;
        }

        public void BeginObject() { BeginValue(); _builder.Append('{'); _hasValue.Push(false); }
        public void EndObject() { End('}'); }
        public void BeginArray() { BeginValue(); _builder.Append('['); _hasValue.Push(false); }
        public void EndArray() { End(']'); }

        public void Name(string name)
        {
            if (_afterName) throw new InvalidOperationException("A JSON value is expected after a name.");
            BeginValue();
            JsonValue.WriteString(_builder, name);
            _builder.Append(':');
            _afterName = true;
        }

        public void Null() { BeginValue(); _builder.Append("null"); }

        /// <summary>Inserts already-built JSON text as the next value, unchecked.</summary>
        public void RawValue(string json) { BeginValue(); _builder.Append(json); }

        public void Value(string value)
        {
            BeginValue();
            if (value == null) _builder.Append("null");
            else JsonValue.WriteString(_builder, value);
        }

        public void Value(bool value) { BeginValue(); _builder.Append(value ? "true" : "false"); }
        public void Value(long value) { BeginValue(); _builder.Append(value.ToString(CultureInfo.InvariantCulture)); }
        public void Value(float value) { Number(value, value.ToString("R", CultureInfo.InvariantCulture)); }
        public void Value(double value) { Number(value, value.ToString("R", CultureInfo.InvariantCulture)); }

        public void Property(string name, string value) { Name(name); Value(value); }
        public void Property(string name, bool value) { Name(name); Value(value); }
        public void Property(string name, int value) { Name(name); Value(value); }
        public void Property(string name, long value) { Name(name); Value(value); }
        public void Property(string name, float value) { Name(name); Value(value); }
        public void Property(string name, double value) { Name(name); Value(value); }

        public void PropertyOrNull(string name, string value) { Name(name); Value(value); }

        public void PropertyOrNull(string name, int? value)
        {
            Name(name);
            if (value.HasValue) Value(value.Value); else Null();
        }

        public void PropertyOrNull(string name, double? value)
        {
            Name(name);
            if (value.HasValue) Value(value.Value); else Null();
        }

        /// <summary>A null array is written as null.</summary>
        public void IntArray(string name, int[] values)
        {
            Name(name);
            if (values == null) { Null(); return; }
            BeginArray();
            foreach (int value in values) Value(value);
            EndArray();
        }

        public void DoubleArray(string name, double[] values)
        {
            Name(name);
            if (values == null) { Null(); return; }
            BeginArray();
            foreach (double value in values) Value(value);
            EndArray();
        }

        public string ToJson()
        {
            if (_hasValue.Count != 0 || _afterName) throw new InvalidOperationException("The JSON document is not complete.");
            return _builder.ToString();
        }

        private void Number(double value, string text)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                if (!_diagnosticsOnly) throw new ArgumentOutOfRangeException(nameof(value), "JSON numbers must be finite.");
                Value(text);
                return;
            }
            BeginValue();
            _builder.Append(text);
        }

        private void BeginValue()
        {
            if (_afterName) { _afterName = false; return; }
            if (_hasValue.Count == 0) return;
            if (_hasValue.Peek()) _builder.Append(',');
            _hasValue.Pop();
            _hasValue.Push(true);
        }

        private void End(char close)
        {
            if (_hasValue.Count == 0 || _afterName) throw new InvalidOperationException("No open JSON container to close.");
            _hasValue.Pop();
            _builder.Append(close);
        }
    }
}
