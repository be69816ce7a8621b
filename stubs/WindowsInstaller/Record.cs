// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): Record, a row of
// fields numbered from 1 (field 0 is a message template); rows read through a View know their column names.
using System;
using System.Collections.Generic;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class Record : IDisposable
    {
        /// <summary>What Windows Installer answers for a null integer field.</summary>
        public const int NullInteger = int.MinValue;

        private readonly object[] fields;

        public Record(int fieldCount)
        {
            fields = new object[fieldCount + 1];
        }

        public Record(params object[] fields)
        {
            this.fields = new object[fields.Length + 1];
            Array.Copy(fields, 0, this.fields, 1, fields.Length);
        }

        internal IList<string> ColumnNames { get; set; }

        /// <summary>The field values as read, so that View.Delete finds the row again.</summary>
        internal object[] Original { get; set; }

        public int FieldCount => fields.Length - 1;

        public object this[int field]
        {
            get => fields[field];
            set => fields[field] = value is long number ? (int)number : value;
        }

        public object this[string fieldName]
        {
            get => this[FieldIndex(fieldName)];
            set => this[FieldIndex(fieldName)] = value;
        }

        public void SetString(int field, string value) => this[field] = value;

        public string GetString(int field) => fields[field]?.ToString() ?? string.Empty;

        public string GetString(string fieldName) => GetString(FieldIndex(fieldName));

        public int GetInteger(int field) => GetNullableInteger(field) ?? NullInteger;

        public int GetInteger(string fieldName) => GetInteger(FieldIndex(fieldName));

        public int? GetNullableInteger(int field) => fields[field] == null ? (int?)null : Convert.ToInt32(fields[field]);

        public int? GetNullableInteger(string fieldName) => GetNullableInteger(FieldIndex(fieldName));

        public override string ToString()
        {
            var values = new string[FieldCount];
            for (var i = 1; i <= FieldCount; i++)
                values[i - 1] = fields[i] == null ? "NULL" : fields[i].ToString();
            return string.Join(" | ", values);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the real Record, which closes its Windows
        /// Installer record handle.
        /// </summary>
        public void Dispose() { }

        private int FieldIndex(string fieldName)
        {
            var index = ColumnNames?.IndexOf(fieldName) ?? -1;
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(fieldName), fieldName, "No such column in the record.");
            return index + 1;
        }
    }
}
