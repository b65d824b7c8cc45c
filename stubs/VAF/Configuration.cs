// Stand-in for the Vault Application Framework's configuration part (MFiles.VAF.Configuration.*):
// identifiers resolved against the in-memory vault, the editor attributes (metadata only),
// validation findings, search conditions and typed-value setters in the stand-in's own JSON
// format (see README), logging. Not the real framework.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MFiles.VAF.Configuration
{
    /// <summary>An alias or an ID naming a vault structure element; written back as it was given.</summary>
    [JsonConverter(typeof(MFIdentifierConverter))]
    public class MFIdentifier
    {
        public MFIdentifier(string aliasOrId) { Alias = aliasOrId; if (int.TryParse(aliasOrId, out var id)) ID = id; }
        public MFIdentifier(int id) { ID = id; Alias = id.ToString(CultureInfo.InvariantCulture); }

        public string Alias { get; set; }
        public int ID { get; set; } = -1;
        public bool IsResolved => ID >= 0;

        /// <summary>Finds the ID by alias (or ID) among the vault's elements of the given kind.</summary>
        public void Resolve(Vault vault, Type type)
        {
            if (int.TryParse(Alias, out var id)) { ID = Ids(vault.Store, type).Contains(id) ? id : -1; return; }
            switch (type.Name)
            {
                case nameof(PropertyDef): ID = vault.PropertyDefOperations.GetPropertyDefIDByAlias(Alias); break;
                case nameof(ObjType): ID = vault.ObjectTypeOperations.GetObjectTypeIDByAlias(Alias); break;
                case nameof(ObjectClass): ID = vault.ClassOperations.GetObjectClassIDByAlias(Alias); break;
                case nameof(ValueListKind): ID = vault.ValueListOperations.GetValueListIDByAlias(Alias); break;
                case nameof(Workflow): ID = vault.WorkflowOperations.GetWorkflowIDByAlias(Alias); break;
                case nameof(StateKind): ID = vault.WorkflowOperations.GetWorkflowStateIDByAlias(Alias); break;
                default: ID = -1; break;
            }
        }

        private static IEnumerable<int> Ids(VaultStore s, Type type) =>
            type == typeof(PropertyDef) ? s.PropertyDefs.Keys : type == typeof(ObjType) ? s.ObjTypes.Values.Where(t => t.RealObjectType).Select(t => t.ID)
            : type == typeof(ObjectClass) ? s.Classes.Keys : type == typeof(ValueListKind) ? s.ObjTypes.Keys
            : type == typeof(Workflow) ? s.Workflows.Select(w => w.ID) : type == typeof(StateKind) ? s.Items.Where(i => i.ValueListID == 8).Select(i => i.ID) : new int[0];

        public static implicit operator int(MFIdentifier identifier) => identifier?.ID ?? -1;
        public static implicit operator MFIdentifier(int id) => new MFIdentifier(id);
        public static implicit operator MFIdentifier(string aliasOrId) => aliasOrId == null ? null : new MFIdentifier(aliasOrId);
        public static implicit operator MFIdentifier(MFBuiltInPropertyDef id) => new MFIdentifier((int)id);
        public override string ToString() => Alias ?? ID.ToString(CultureInfo.InvariantCulture);
    }

    public class MFIdentifierConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(MFIdentifier);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            reader.TokenType == JsonToken.Null ? null : new MFIdentifier(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((MFIdentifier)value).ToString());
    }

    /// <summary>Names the kind of vault element an identifier member refers to.</summary>
    public abstract class MFIdentifierKindAttribute : Attribute
    {
        public abstract Type Kind { get; }
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
        public string RefMember { get; set; }
    }
    public class MFPropertyDefAttribute : MFIdentifierKindAttribute
    {
        public override Type Kind => typeof(PropertyDef);
        public MFDataType[] Datatypes { get; set; }
    }
    public class MFObjTypeAttribute : MFIdentifierKindAttribute { public override Type Kind => typeof(ObjType); }
    public class MFClassAttribute : MFIdentifierKindAttribute { public override Type Kind => typeof(ObjectClass); }
    public class MFValueListAttribute : MFIdentifierKindAttribute { public override Type Kind => typeof(ValueListKind); }
    public class MFWorkflowAttribute : MFIdentifierKindAttribute { public override Type Kind => typeof(Workflow); }
    public class MFStateAttribute : MFIdentifierKindAttribute { public override Type Kind => typeof(StateKind); }
    internal class ValueListKind { }
    internal class StateKind { }

    /// <summary>Editor metadata; the stand-in has no editor.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class JsonConfEditorAttribute : Attribute
    {
        public string Label { get; set; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }
        public string TypeEditor { get; set; }
        public string Options { get; set; }
        public string ChildName { get; set; }
        public string NameMember { get; set; }
        public string HideWhen { get; set; }
        public string ShowWhen { get; set; }
        public bool IsRequired { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>Who may change a member (metadata only).</summary>
    public class SecurityAttribute : Attribute
    {
        public object ChangeBy { get; set; }
        public enum UserLevel { SysAdmin, SuperUser, VaultStructure }
    }
    public class Security
    {
        public enum UserLevel { SysAdmin, SuperUser, VaultStructure }
    }

    public enum TypedValueSettingMode { Simple, MultiLine, Value, SetTo = Value, ByValue = Value }

    public class ValueSetterAttribute : Attribute
    {
        public object DefaultValue { get; set; }
        public bool IsRequired { get; set; }
        public TypedValueSettingMode[] AllowedModes { get; set; }
        public string PropertyDefReferencePath { get; set; }
        public bool Hidden { get; set; }
        public string ShowWhen { get; set; }
    }

    /// <summary>A fixed value for a property, in the stand-in's format {"Mode":"Value","TypedValue":{...}}.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TypedValueSetter
    {
        [JsonProperty] public TypedValueSettingMode Mode { get; set; } = TypedValueSettingMode.Value;
        [JsonProperty] public TypedValueJA TypedValue { get; set; }
    }

    /// <summary>A typed value: {"DataType":"Integer","Value":5}, lookups {"DataType":"MultiSelectLookup","ValueList":"alias","Value":["item",...]}.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TypedValueJA
    {
        [JsonProperty] public string DataType { get; set; }
        [JsonProperty] public string ValueList { get; set; }
        [JsonProperty] public JToken Value { get; set; }
        public string DisplayValue => Value == null || Value.Type == JTokenType.Null ? "" : Value is JArray a ? string.Join("; ", a) : Value.ToString();

        public TypedValue ToApiObject(Vault vault)
        {
            var type = (MFDataType)Enum.Parse(typeof(MFDataType), "MFDatatype" + (DataType ?? "Text"));
            var tv = new TypedValue();
            if (type == MFDataType.MFDatatypeLookup || type == MFDataType.MFDatatypeMultiSelectLookup)
            {
                var store = vault.Store;
                int list = store.ListID(ValueList);
                var lookups = new Lookups();
                foreach (var i in Value is JArray arr ? arr.ToList() : Value == null ? new List<JToken>() : new List<JToken> { Value })
                    lookups.Add(-1, new Lookup { ObjectType = list, Item = store.ItemID(list, i) });
                tv.SetValue(type, lookups);
            }
            else tv.SetValue(type, Value?.Type == JTokenType.Null ? null : Value?.ToObject<object>());
            return tv;
        }
    }

    public enum ValidationFindingType { Error, Warning, Suggestion, MissingData, ConfigurationFault }

    public class ValidationFinding
    {
        public ValidationFinding(ValidationFindingType type, string reference, string description)
        {
            Type = type; Reference = reference; Description = description;
        }
        public ValidationFindingType Type { get; }
        public string Reference { get; }
        public string Description { get; }
        public override string ToString() => $"{Type}: {Reference}: {Description}";
    }

    public class NewtonsoftJsonConvert
    {
        public string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
    }

    /// <summary>Resolves every identifier of a configuration by the kind its member's attribute names.</summary>
    internal static class IdentifierResolver
    {
        public static List<string> Resolve(Vault vault, object conf, string path = "")
        {
            var unresolved = new List<string>();
            if (conf == null || conf is string || conf.GetType().IsPrimitive) return unresolved;
            foreach (var p in conf.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || p.DeclaringType.Namespace?.StartsWith("MFiles") == true) continue;
                var kind = p.GetCustomAttribute<MFIdentifierKindAttribute>();
                var value = p.GetValue(conf);
                var name = path == "" ? p.Name : path + "." + p.Name;
                if (value is MFIdentifier id)
                {
                    if (kind == null) continue;
                    id.Resolve(vault, kind.Kind);
                    if (!id.IsResolved) unresolved.Add($"{name}|{id}");
                }
                else if (value is IEnumerable list && !(value is string))
                {
                    int i = 0;
                    foreach (var item in list)
                    {
                        if (item is MFIdentifier lid && kind != null)
                        {
                            lid.Resolve(vault, kind.Kind);
                            if (!lid.IsResolved) unresolved.Add($"{name}[{i}]|{lid}");
                        }
                        else unresolved.AddRange(Resolve(vault, item, $"{name}[{i}]"));
                        i++;
                    }
                }
                else if (value != null && p.PropertyType.IsClass && p.PropertyType.Assembly == conf.GetType().Assembly)
                    unresolved.AddRange(Resolve(vault, value, name));
            }
            return unresolved;
        }
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    /// <summary>
    /// Search conditions in the stand-in's format: {"Conditions":[{"Property":"alias or ID","Operator":"=","Value":...},
    /// {"Status":"ObjectType","Value":"alias"}]}. Operators: = != &gt; &lt; &gt;= &lt;= contains "not contains";
    /// Status: ObjectType, ObjectID, Deleted, CheckedOut. Lookup values name item aliases, names or IDs.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SearchConditionsJA
    {
        [JsonProperty] public List<SearchConditionJA> Conditions { get; set; } = new List<SearchConditionJA>();

        public SearchConditions ToApiObject(Vault vault)
        {
            var result = new SearchConditions();
            foreach (var c in Conditions) result.Add(-1, c.ToApiObject(vault));
            return result;
        }

        /// <summary>True when the object's current properties and status match every condition.</summary>
        public bool IsMatch(ObjVerEx obj) =>
            ToApiObject(obj.Vault).All(c => VaultStore.Matches(c, obj.ObjID, obj.Properties, obj.Info.Deleted, obj.Info.ObjectCheckedOut));
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SearchConditionJA
    {
        [JsonProperty] public string Property { get; set; }
        [JsonProperty] public string Status { get; set; }
        [JsonProperty] public string Operator { get; set; } = "=";
        [JsonProperty] public JToken Value { get; set; }

        private static readonly Dictionary<string, MFConditionType> Operators = new Dictionary<string, MFConditionType>
        {
            ["="] = MFConditionType.MFConditionTypeEqual, ["!="] = MFConditionType.MFConditionTypeNotEqual,
            [">"] = MFConditionType.MFConditionTypeGreaterThan, ["<"] = MFConditionType.MFConditionTypeLessThan,
            [">="] = MFConditionType.MFConditionTypeGreaterThanOrEqual, ["<="] = MFConditionType.MFConditionTypeLessThanOrEqual,
            ["contains"] = MFConditionType.MFConditionTypeContains, ["not contains"] = MFConditionType.MFConditionTypeNotContains
        };

        public SearchCondition ToApiObject(Vault vault)
        {
            var store = vault.Store;
            var c = new SearchCondition { ConditionType = Operators[Operator ?? "="] };
            var values = Value is JArray a ? a.ToList() : Value == null || Value.Type == JTokenType.Null ? new List<JToken>() : new List<JToken> { Value };
            if (Status != null)
            {
                var status = (MFStatusType)Enum.Parse(typeof(MFStatusType), "MFStatusType" + (Status == "ObjectType" ? "ObjectTypeID" : Status == "ObjectID" ? "ObjectID" : Status));
                c.Expression.SetStatusValueExpression(status, null);
                if (status == MFStatusType.MFStatusTypeObjectTypeID)
                {
                    var lookups = new Lookups();
                    foreach (var v in values) lookups.Add(-1, new Lookup { Item = store.ListID(v) });
                    c.TypedValue.SetValueToMultiSelectLookup(lookups);
                }
                else if (status == MFStatusType.MFStatusTypeObjectID) c.TypedValue.SetValue(MFDataType.MFDatatypeInteger, values.FirstOrDefault()?.ToObject<object>());
                else c.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, values.FirstOrDefault()?.ToObject<object>());
                return c;
            }
            var pd = store.PropertyDefs[store.PropertyID(Property)];
            c.Expression.SetPropertyValueExpression(pd.ID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            if (pd.BasedOnValueList)
            {
                var lookups = new Lookups();
                foreach (var v in values) lookups.Add(-1, new Lookup { ObjectType = pd.ValueList, Item = store.ItemID(pd.ValueList, v) });
                c.TypedValue.SetValue(pd.DataType, lookups);
            }
            else c.TypedValue.SetValue(pd.DataType, values.FirstOrDefault()?.ToObject<object>());
            return c;
        }
    }
}

namespace MFiles.VAF.Configuration.Logging
{
    public interface ILogger
    {
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Error(string message, params object[] args);
        void Error(Exception exception, string message, params object[] args);
    }

    /// <summary>Logging: one line a call on stderr (level, source, message, exception message), also kept in Lines.</summary>
    public static class LogManager
    {
        public static List<string> Lines { get; } = new List<string>();
        public static ILogger GetLogger(Type source) => new Logger(source.Name);

        private class Logger : ILogger
        {
            private readonly string source;
            public Logger(string source) { this.source = source; }
            private void Write(string level, Exception e, string message, object[] args)
            {
                var text = args != null && args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, message, args) : message;
                var line = $"{level} {source}: {text}" + (e != null ? $" ({e.Message})" : "");
                lock (Lines) Lines.Add(line);
                Console.Error.WriteLine(line);
            }
            public void Debug(string message, params object[] args) => Write("DEBUG", null, message, args);
            public void Info(string message, params object[] args) => Write("INFO", null, message, args);
            public void Error(string message, params object[] args) => Write("ERROR", null, message, args);
            public void Error(Exception exception, string message, params object[] args) => Write("ERROR", exception, message, args);
        }
    }
}

namespace MFiles.VAF.Configuration.Validation
{
    public interface IConditionalRequirement { }

    public class RequireWhenAttribute : Attribute
    {
        /// <summary>
        /// The requirement type is discarded in this stub, so the member is never made
        /// conditionally required; the framework applies the requirement type to decide when the
        /// member must have a value.
        /// </summary>
        public RequireWhenAttribute(Type requirement) { }
    }
}

// Namespaces that the application imports; the stand-in needs nothing from them.
namespace MFiles.VAF.Configuration.JsonEditor { internal class Namespace { } }
namespace MFiles.VAF.Configuration.Domain.Dashboards { internal class Namespace { } }
