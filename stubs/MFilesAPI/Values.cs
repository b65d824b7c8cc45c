// Stand-in for the M-Files server API (MFilesAPI): COM-style collections (1-based indexers,
// Add(-1, item) appends) and the value types. Not the real API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    public class ComCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> items = new List<T>();
        public int Count => items.Count;
        /// <summary>
        /// An index outside 1..Count throws ArgumentOutOfRangeException from List here, rather than
        /// the library's COM error.
        /// </summary>
        public T this[int index] { get => items[index - 1]; set => items[index - 1] = value; }
        public void Add(int index, T item) { if (index < 0) items.Add(item); else items.Insert(index - 1, item); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Strings : ComCollection<string> { }
    public class StringsClass : Strings { }

    public class Lookup
    {
        public int ObjectType { get; set; }
        public int Item { get; set; }
        public int Version { get; set; } = -1;
        public string DisplayValue { get; set; } = "";
        public ObjVer ToObjVer() { var v = new ObjVer(); v.SetIDs(ObjectType, Item, Version); return v; }
        public Lookup Clone() => (Lookup)MemberwiseClone();
    }
    public class LookupClass : Lookup { }

    public interface ILookups : IEnumerable<Lookup>
    {
        void Add(int index, Lookup item);
    }

    public class Lookups : ComCollection<Lookup>, ILookups
    {
        public int GetLookupIndexByItem(int item) => items.FindIndex(l => l.Item == item) is int i && i >= 0 ? i + 1 : -1;
        public Lookups Clone() { var c = new Lookups(); foreach (var l in items) c.Add(-1, l.Clone()); return c; }
    }

    /// <summary>A value of a data type. Lookups hold a Lookups collection; NULL is a null value.</summary>
    public class TypedValue
    {
        public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;
        public object Value { get; private set; }

        public void SetValue(MFDataType dataType, object value)
        {
            DataType = dataType;
            Value = Convert(dataType, value);
        }

        public void SetValueToLookup(Lookup lookup) { var l = new Lookups(); l.Add(-1, lookup); SetValue(MFDataType.MFDatatypeLookup, l); }
        public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);

        public bool IsNULL() => Value == null || (Value is Lookups l && l.Count == 0) || (Value is string s && s == "");

        public Lookups GetValueAsLookups() => Value is Lookups l ? l.Clone() : new Lookups();
        public Lookup GetValueAsLookup() => Value is Lookups l && l.Count > 0 ? l[1].Clone() : null;

        /// <summary>
        /// Uses fixed invariant formats here, such as yyyy-MM-dd and Yes/No, while the library's
        /// display text is localized.
        /// </summary>
        public string DisplayValue => Display(CultureInfo.InvariantCulture);

        internal string Display(IFormatProvider culture)
        {
            switch (Value)
            {
                case null: return "";
                case Lookups l: return string.Join("; ", l.Select(x => x.DisplayValue));
                case DateTime d:
                    return DataType == MFDataType.MFDatatypeDate ? d.ToString("yyyy-MM-dd", culture)
                        : DataType == MFDataType.MFDatatypeTime ? d.ToString("HH:mm:ss", culture) : d.ToString("yyyy-MM-dd HH:mm:ss", culture);
                case bool b: return b ? "Yes" : "No";
                case double f: return f.ToString(culture);
                case IFormattable x: return x.ToString(null, culture);
                default: return Value.ToString();
            }
        }

        public TypedValue Clone()
        {
            var c = new TypedValue { DataType = DataType };
            c.Value = Value is Lookups l ? l.Clone() : Value;
            return c;
        }

        public bool IsEqual(TypedValue other)
        {
            if (other == null) return IsNULL();
            if (IsNULL() || other.IsNULL()) return IsNULL() && other.IsNULL();
            if (Value is Lookups a && other.Value is Lookups b)
                return a.Count == b.Count && a.Zip(b, (x, y) => x.Item == y.Item && x.ObjectType == y.ObjectType).All(x => x);
            return Equals(Value, other.Value) || Value.ToString() == other.Value.ToString();
        }

        public static object Convert(MFDataType dataType, object value)
        {
            if (value == null) return null;
            if (value is TypedValue tv) return Convert(dataType, tv.Value);
            switch (dataType)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
                case MFDataType.MFDatatypeInteger:
                    return value is string s1 ? (s1 == "" ? (object)null : int.Parse(s1, CultureInfo.InvariantCulture)) : System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeInteger64:
                    return value is string s2 ? (s2 == "" ? (object)null : long.Parse(s2, CultureInfo.InvariantCulture)) : System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeFloating:
                    return value is string s3 ? (s3 == "" ? (object)null : double.Parse(s3, CultureInfo.InvariantCulture)) : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeBoolean:
                    return value is string s4 ? (s4 == "" ? (object)null : bool.Parse(s4)) : System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeDate:
                    { var d = value is string s5 ? (s5 == "" ? (DateTime?)null : DateTime.Parse(s5, CultureInfo.InvariantCulture)) : System.Convert.ToDateTime(value, CultureInfo.InvariantCulture); return d?.Date; }
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    return value is string s6 ? (s6 == "" ? (object)null : DateTime.Parse(s6, CultureInfo.InvariantCulture)) : System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    if (value is Lookups ls) return ls.Clone();
                    if (value is Lookup one) { var l = new Lookups(); l.Add(-1, one.Clone()); return l; }
                    if (value is IEnumerable<Lookup> many) { var l = new Lookups(); l.AddRange(many); return l; }
                    if (value is int id) { var l = new Lookups(); l.Add(-1, new Lookup { Item = id }); return l; }
                    throw new ArgumentException($"Value {value} is not a lookup.");
                default:
                    return value;
            }
        }
    }

    public static class LookupsExtensions
    {
        public static void AddRange(this Lookups lookups, IEnumerable<Lookup> items)
        {
            foreach (var l in items.ToList()) lookups.Add(-1, l);
        }
    }

    public enum EqualityCompareOptions { ConsiderEmptyAndNullTextAsEqual = 1 }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
        public TypedValue Value { get => TypedValue; set => TypedValue = value; }
        public PropertyValue Clone() => new PropertyValue { PropertyDef = PropertyDef, TypedValue = TypedValue.Clone() };
        /// <summary>
        /// The options argument is ignored here, whereas the library uses it to decide whether
        /// empty and NULL text count as equal. Here the two always compare equal, because IsNULL
        /// counts empty text as NULL.
        /// </summary>
        public bool IsEqual(PropertyValue other, EqualityCompareOptions options) =>
            other != null && PropertyDef == other.PropertyDef && TypedValue.IsEqual(other.TypedValue);
    }

    public class PropertyValues : ComCollection<PropertyValue>
    {
        public int IndexOf(int propertyDef) => items.FindIndex(p => p.PropertyDef == propertyDef) is int i && i >= 0 ? i + 1 : -1;
        public PropertyValue SearchForProperty(int propertyDef) => items.FirstOrDefault(p => p.PropertyDef == propertyDef);
        public PropertyValues Clone() { var c = new PropertyValues(); foreach (var p in items) c.Add(-1, p.Clone()); return c; }
        public bool EqualTo(PropertyValues other) =>
            other != null && Count == other.Count && items.All(p => other.SearchForProperty(p.PropertyDef)?.IsEqual(p, 0) == true);
        internal void Set(PropertyValue value)
        {
            int i = IndexOf(value.PropertyDef);
            if (i > 0) items[i - 1] = value; else items.Add(value);
        }
        internal void RemoveProperty(int propertyDef) => items.RemoveAll(p => p.PropertyDef == propertyDef);
    }

    public class ObjID
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public void SetIDs(int objType, int id) { Type = objType; ID = id; }
        public override string ToString() => $"{Type}-{ID}";
    }

    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public ObjID ObjID { get { var o = new ObjID(); o.SetIDs(Type, ID); return o; } }
        public void SetIDs(int objType, int id, int version) { Type = objType; ID = id; Version = version; }
        public override string ToString() => $"{Type}-{ID}-{Version}";
    }

    public class FileVer
    {
        public int ID { get; set; }
    }

    public class NamedValues
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public object this[string name]
        {
            get => values.TryGetValue(name, out var v) ? v : null;
            set => values[name] = value;
        }
        public Strings Names { get { var s = new Strings(); foreach (var k in values.Keys) s.Add(-1, k); return s; } }
        public NamedValues Clone() { var c = new NamedValues(); foreach (var kv in values) c.values[kv.Key] = kv.Value; return c; }
        internal bool SameAs(NamedValues other) =>
            values.Count == other.values.Count && values.All(kv => other.values.TryGetValue(kv.Key, out var v) && Equals(v?.ToString(), kv.Value?.ToString()));
        internal void Remove(string name) => values.Remove(name);
    }
}
