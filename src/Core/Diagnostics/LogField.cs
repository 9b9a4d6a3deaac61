/*
 * Carries log fields to DiagnosticLog.Format without copying the caller's collection. LogFields
 * wraps one tuple array, tuple list, dictionary or LogField array, and its struct enumerator
 * yields each entry as a LogField. Take and Skip return views over the same backing collection
 * with a new start and count. A default LogFields wraps nothing and yields no fields.
 */
using System;
using System.Collections.Generic;

namespace HeimKit.Core.Diagnostics;

public readonly struct LogField
{
    public string Key { get; }
    public object? Value { get; }
    /// <summary>
    /// Asks Format to write the field even when its value counts as empty.
    /// </summary>
    public bool Always { get; }
    public LogField(string key, object? value, bool always = false)
    {
        Key = key;
        Value = value;
        Always = always;
    }
    /// <summary>
    /// Tuples convert with Always false.
    /// </summary>
    public static implicit operator LogField((string Key, object? Value) field) =>
        new(field.Key, field.Value);
}

public readonly struct LogFields
{
    private readonly (string, object?)[]? _array;
    private readonly List<(string, object?)>? _list;
    private readonly Dictionary<string, object?>? _dictionary;
    private readonly LogField[]? _fields;
    /// <summary>
    /// _skip is how many leading entries to pass over; _limit caps how many are yielded after that,
    /// with 0 meaning no cap.
    /// </summary>
    private readonly int _skip;
    private readonly int _limit;
    private LogFields((string, object?)[] value) : this() { _array = value; }
    private LogFields(List<(string, object?)> value) : this() { _list = value; }
    private LogFields(Dictionary<string, object?> value) : this() { _dictionary = value; }
    private LogFields(LogField[] value) : this() { _fields = value; }
    private LogFields(LogFields owner, int skip, int limit)
    {
        _array = owner._array;
        _list = owner._list;
        _dictionary = owner._dictionary;
        _fields = owner._fields;
        _skip = skip;
        _limit = limit;
    }

    /// <summary>
    /// Take keeps the current skip and replaces the limit; Skip adds to the skip and keeps the
    /// limit, which counts from the new start. Example: over five entries, Skip(1).Take(2) and
    /// Take(2).Skip(1) both yield the second and third.
    /// </summary>
    public LogFields Take(int count) => new(this, _skip, count);
    public LogFields Skip(int count) => new(this, _skip + count, _limit);

    public static implicit operator LogFields((string, object?)[]? value) =>
        value == null ? default : new(value);
    public static implicit operator LogFields(List<(string, object?)>? value) =>
        value == null ? default : new(value);
    public static implicit operator LogFields(Dictionary<string, object?>? value) =>
        value == null ? default : new(value);
    public static implicit operator LogFields(LogField[]? value) =>
        value == null ? default : new(value);

    public Enumerator GetEnumerator() => new(this);

    public struct Enumerator
    {
        private readonly LogFields _owner;
        /// <summary>
        /// Not readonly because the dictionary enumerator is a mutable struct, and MoveNext has to
        /// advance this stored copy.
        /// </summary>
        private Dictionary<string, object?>.Enumerator _dictionary;
        /// <summary>
        /// Shared position for whichever indexed backing is set; each constructor sets only one
        /// backing.
        /// </summary>
        private int _index;
        private int _skip;
        private int _remaining;
        public LogField Current { get; private set; }

        internal Enumerator(LogFields owner)
        {
            _owner = owner;
            _dictionary = owner._dictionary?.GetEnumerator() ?? default;
            _index = -1;
            _skip = owner._skip;
            _remaining = owner._limit == 0 ? int.MaxValue : owner._limit;
            Current = default;
        }

        public bool MoveNext()
        {
            // Skipped entries are consumed on the first MoveNext; if the collection runs out while
            // skipping, nothing is yielded.
            while (_skip > 0)
            {
                if (!Next()) return false;
                _skip--;
            }
            if (_remaining <= 0 || !Next()) return false;
            _remaining--;
            return true;
        }

        private bool Next()
        {
            if (_owner._dictionary != null)
            {
                if (!_dictionary.MoveNext()) return false;
                Current = new LogField(_dictionary.Current.Key, _dictionary.Current.Value);
                return true;
            }
            _index++;
            if (_owner._array != null && _index < _owner._array.Length)
            {
                Current = _owner._array[_index];
                return true;
            }
            if (_owner._list != null && _index < _owner._list.Count)
            {
                Current = _owner._list[_index];
                return true;
            }
            if (_owner._fields != null && _index < _owner._fields.Length)
            {
                Current = _owner._fields[_index];
                return true;
            }
            return false;
        }

        public void Dispose() => _dictionary.Dispose();
    }
}
