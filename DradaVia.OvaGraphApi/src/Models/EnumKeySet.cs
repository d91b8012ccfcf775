using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DradaVia.OvaGraphApi.Models {
    /// <summary>
    /// Maps enum values to the codes the server uses, both ways. Keys are compared by value, so
    /// a long key matches the Int64 numbers Json.NET reads. The key of Unspecified stands for
    /// any value the table does not list, and unknown codes read as Unspecified.
    /// </summary>
    public class EnumKeySet<T> : IEnumerable<KeyValuePair<object, T>> where T : struct {
        private readonly List<KeyValuePair<object, T>> m_pairs = new List<KeyValuePair<object, T>>();

        public void Add(object key, T value) {
            m_pairs.Add(new KeyValuePair<object, T>(key, value));
        }

        public object GetValueFromEnum(T value) {
            object unspecifiedKey = null;
            foreach (var pair in m_pairs) {
                if (pair.Value.Equals(value)) {
                    return pair.Key;
                }
                if (pair.Value.Equals(default(T))) {
                    unspecifiedKey = pair.Key;
                }
            }
            return unspecifiedKey;
        }

        public T GetEnumFromValue(object key) {
            foreach (var pair in m_pairs) {
                if (Equals(pair.Key, key)) {
                    return pair.Value;
                }
            }
            return default(T);
        }

        public string GetValueListFromEnumList(IEnumerable<T> values, char separator) {
            if (values == null) {
                return string.Empty;
            }
            return string.Join(separator.ToString(), values.Select(v => GetValueFromEnum(v) as string)
                                                           .Where(k => !string.IsNullOrEmpty(k)));
        }

        public IEnumerable<T> GetEnumListFromValueList(string values, char separator) {
            var retval = new List<T>();
            foreach (var key in (values ?? string.Empty).Split(separator)) {
                T value = GetEnumFromValue(key.Trim());
                if (!value.Equals(default(T)) && !retval.Contains(value)) {
                    retval.Add(value);
                }
            }
            return retval;
        }

        public IEnumerator<KeyValuePair<object, T>> GetEnumerator() {
            return m_pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
