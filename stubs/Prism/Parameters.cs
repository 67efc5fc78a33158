// Stand-in for Prism.Common.ParametersBase (Prism.Core), not the real library: the ordered key/value list behind
// NavigationParameters and DialogParameters.
using System.Collections;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        protected ParametersBase() { }

        // A query such as "key=value&other=value", with escaped values.
        protected ParametersBase(string query)
        {
            foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = part.IndexOf('=');
                if (i < 0) Add(Uri.UnescapeDataString(part), "");
                else Add(Uri.UnescapeDataString(part[..i]), Uri.UnescapeDataString(part[(i + 1)..]));
            }
        }

        public object? this[string key]
        {
            get => _entries.FirstOrDefault(e => e.Key == key).Value;
            set
            {
                var i = _entries.FindIndex(e => e.Key == key);
                if (i >= 0) _entries[i] = new(key, value!);
                else _entries.Add(new(key, value!));
            }
        }

        public int Count => _entries.Count;
        public IEnumerable<string> Keys => _entries.Select(e => e.Key).ToList();

        public void Add(string key, object value) => _entries.Add(new(key, value));
        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        // A missing key or null value gives default; other values are converted when they are not a T already.
        public T GetValue<T>(string key)
        {
            var i = _entries.FindIndex(e => e.Key == key);
            return i < 0 ? default! : Convert<T>(_entries[i].Value);
        }

        /// <summary>
        /// Only a value already of type T counts here; Prism's TryGetValue also converts the value,
        /// as GetValue does.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            var i = _entries.FindIndex(e => e.Key == key);
            if (i >= 0 && _entries[i].Value is T t) { value = t; return true; }
            value = default!;
            return false;
        }

        private static T Convert<T>(object? value)
        {
            if (value is null) return default!;
            if (value is T t) return t;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)(value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, value));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return (T)System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidCastException($"The parameter value of type {value.GetType().FullName} is not a {typeof(T).FullName}.");
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
