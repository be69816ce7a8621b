// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): CustomActionData,
// the "Key=Value;Key=Value" text a deferred action receives (a ';' inside a value is written ';;').
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace WixToolset.Dtf.WindowsInstaller
{
    public sealed class CustomActionData : IDictionary<string, string>
    {
        private readonly SortedDictionary<string, string> data = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public CustomActionData() { }

        /// <summary>Parses the text form; a part without '=' (a bare command line, say) holds no entry.</summary>
        public CustomActionData(string keyValueList)
        {
            if (string.IsNullOrEmpty(keyValueList))
                return;
            var part = new StringBuilder();
            for (var i = 0; i <= keyValueList.Length; i++)
            {
                if (i < keyValueList.Length && keyValueList[i] == ';' && i + 1 < keyValueList.Length && keyValueList[i + 1] == ';')
                {
                    part.Append(';');
                    i++;
                }
                else if (i == keyValueList.Length || keyValueList[i] == ';')
                {
                    var text = part.ToString();
                    var equals = text.IndexOf('=');
                    if (equals > 0)
                        data[text.Substring(0, equals)] = text.Substring(equals + 1);
                    part.Clear();
                }
                else
                {
                    part.Append(keyValueList[i]);
                }
            }
        }

        /// <summary>Every value, a number too, is kept serialized as XML.</summary>
        public void AddObject<T>(string key, T value)
        {
            if (value == null)
            {
                Add(key, null);
                return;
            }
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            Add(key, text.ToString());
        }

        public T GetObject<T>(string key)
        {
            var text = this[key];
            if (string.IsNullOrEmpty(text))
                return default(T);
            // Text that is no XML (a value written by hand) is read as a simple value.
            if (!text.StartsWith("<") && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            using (var reader = new StringReader(text))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var pair in data)
            {
                if (text.Length > 0)
                    text.Append(';');
                text.Append(pair.Key).Append('=').Append((pair.Value ?? string.Empty).Replace(";", ";;"));
            }
            return text.ToString();
        }

        public string this[string key]
        {
            get => data.TryGetValue(key, out var value) ? value : null;
            set => data[key] = value;
        }

        public ICollection<string> Keys => data.Keys;
        public ICollection<string> Values => data.Values;
        public int Count => data.Count;
        public bool IsReadOnly => false;
        public void Add(string key, string value) => data.Add(key, value);
        public void Add(KeyValuePair<string, string> item) => data.Add(item.Key, item.Value);
        public void Clear() => data.Clear();
        public bool Contains(KeyValuePair<string, string> item) => ((ICollection<KeyValuePair<string, string>>)data).Contains(item);
        public bool ContainsKey(string key) => data.ContainsKey(key);
        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex) => data.CopyTo(array, arrayIndex);
        public bool Remove(string key) => data.Remove(key);
        public bool Remove(KeyValuePair<string, string> item) => ((ICollection<KeyValuePair<string, string>>)data).Remove(item);
        public bool TryGetValue(string key, out string value) => data.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
