// Stand-in for the Vault Application Framework's placeholders (MFiles.VAF.Placeholders):
// %PROPERTY_{alias}%, %PROPERTY_{GUID}%, %PROPERTY_123% and chains through lookups %PROPERTY_{a}.PROPERTY_{b}%,
// expanded on an ObjVerEx. Not the real framework.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MFiles.VAF.Common;
using MFilesAPI;

namespace MFiles.VAF.Placeholders
{
    public class PlaceholderTemplateSettings
    {
        public bool HideMissingValues { get; set; }
        public bool UseNumericDigitGrouping { get; set; }
        public object CommandProviders { get; set; }
    }

    public static class CommandProviders
    {
        /// <summary>
        /// Gives null in this stub, where the framework gives its default set of command providers.
        /// </summary>
        public static object GetDefaultProviders() => null;
    }

    public class ExpandedPlaceholderTemplate
    {
        internal ExpandedPlaceholderTemplate(string text, bool single, List<(ObjVerEx Obj, TypedValue Value)> values, Vault vault)
        {
            Text = text; this.single = single; this.values = values; this.vault = vault;
        }

        private readonly bool single;
        private readonly List<(ObjVerEx Obj, TypedValue Value)> values;
        private readonly Vault vault;

        public string Text { get; }

        /// <summary>
        /// A template that is one placeholder alone gives its values as T; otherwise lookups and
        /// objects come from every placeholder, and other types from the whole text when it parses.
        /// </summary>
        public IEnumerable<T> GetExpandedValues<T>()
        {
            if (typeof(T) == typeof(Lookup))
                return values.SelectMany(v => v.Value.Value is Lookups l ? l : new Lookups()).Select(l => (T)(object)l.Clone()).ToList();
            if (typeof(T) == typeof(ObjVerEx))
                return values.SelectMany(v => v.Value.Value is Lookups l ? l : new Lookups())
                    .Where(l => vault.Store.ObjTypes.TryGetValue(l.ObjectType, out var t) && t.RealObjectType && vault.Store.Objects.ContainsKey((l.ObjectType, l.Item)))
                    .Select(l => (T)(object)new ObjVerEx(vault, l.ObjectType, l.Item)).ToList();
            var result = new List<T>();
            if (single)
            {
                foreach (var v in values.Where(v => !v.Value.IsNULL()))
                    if (TryConvert(v.Value.Value, out T t)) result.Add(t);
            }
            else if (TryConvert(Text, out T t)) result.Add(t);
            return result;
        }

        private static bool TryConvert<T>(object value, out T result)
        {
            result = default(T);
            try
            {
                if (value is T t) { result = t; return true; }
                if (value is string s)
                {
                    if (s.Trim() == "") return false;
                    result = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, s.Trim());
                    return true;
                }
                result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    internal static class PlaceholderEngine
    {
        private static readonly Regex Placeholder = new Regex(@"%((?:PROPERTY_(?:\{[^}%]+\}|\d+))(?:\.PROPERTY_(?:\{[^}%]+\}|\d+))*)%");
        private static readonly Regex Step = new Regex(@"PROPERTY_(?:\{([^}]+)\}|(\d+))");

        public static ExpandedPlaceholderTemplate Expand(ObjVerEx obj, string template, PlaceholderTemplateSettings settings)
        {
            template = template ?? "";
            obj.Vault.Store.Named(obj.Properties);
            var all = new List<(ObjVerEx, TypedValue)>();
            var text = Placeholder.Replace(template, m =>
            {
                var found = Values(obj, m.Groups[1].Value);
                all.AddRange(found);
                var shown = found.Where(v => !v.Value.IsNULL()).Select(v => Display(v.Value, settings)).ToList();
                if (shown.Count == 0) return settings.HideMissingValues ? "" : m.Value;
                return string.Join("; ", shown);
            });
            var single = Placeholder.Match(template.Trim()) is Match one && one.Success && one.Length == template.Trim().Length;
            return new ExpandedPlaceholderTemplate(text, single, all, obj.Vault);
        }

        /// <summary>The values of the last property in the chain, on every object the chain reaches.</summary>
        private static List<(ObjVerEx Obj, TypedValue Value)> Values(ObjVerEx obj, string chain)
        {
            var objects = new List<ObjVerEx> { obj };
            var steps = Step.Matches(chain).Cast<Match>().ToList();
            var store = obj.Vault.Store;
            for (int i = 0; i < steps.Count; i++)
            {
                var key = steps[i].Groups[1].Success ? steps[i].Groups[1].Value : steps[i].Groups[2].Value;
                int id;
                try { id = Guid.TryParse(key, out _) ? obj.Vault.PropertyDefOperations.GetPropertyDefIDByGUID(key) : store.PropertyID(key); }
                catch (KeyNotFoundException) { return new List<(ObjVerEx, TypedValue)>(); }
                if (i == steps.Count - 1)
                    return objects.Select(o => (o, o.GetProperty(id)?.TypedValue ?? new TypedValue())).ToList();
                objects = objects.SelectMany(o => o.GetDirectReferences(id, true)).ToList();
            }
            return new List<(ObjVerEx, TypedValue)>();
        }

        private static string Display(TypedValue value, PlaceholderTemplateSettings settings)
        {
            if (value.Value is bool b) return b ? "true" : "false";
            if (settings.UseNumericDigitGrouping && (value.Value is int || value.Value is long || value.Value is double))
                return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture).ToString("#,0.##########", CultureInfo.InvariantCulture);
            return value.DisplayValue;
        }
    }
}
