// Stand-in for the M-Files server: the in-memory store behind the Vault sessions, built from the
// stand-in's own JSON description (see README). Operations run as transactions: an event handler
// that throws cancels the operation and the store returns to what it was. Not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MFilesAPI
{
    internal class StoredVersion
    {
        public int Version;
        public PropertyValues Props = new PropertyValues();
        public List<ObjectFile> Files = new List<ObjectFile>();
        public StoredVersion Clone() => new StoredVersion { Version = Version, Props = Props.Clone(), Files = Files.Select(f => f.Clone()).ToList() };
    }

    internal class StoredObject
    {
        public ObjID ObjID;
        public string Guid;
        public List<StoredVersion> Versions = new List<StoredVersion>();
        public bool CheckedOut, Deleted;
        public StoredVersion Latest => Versions[Versions.Count - 1];
        public StoredVersion Version(int version) => version < 0 ? Latest : Versions.FirstOrDefault(v => v.Version == version) ?? throw new KeyNotFoundException($"Version {ObjID}-{version} not found.");
        public StoredObject Clone() => new StoredObject { ObjID = ObjID, Guid = Guid, CheckedOut = CheckedOut, Deleted = Deleted, Versions = Versions.Select(v => v.Clone()).ToList() };
    }

    internal class VaultStore
    {
        public string Name, Guid;
        public Dictionary<int, PropertyDef> PropertyDefs = new Dictionary<int, PropertyDef>();
        public Dictionary<int, ObjType> ObjTypes = new Dictionary<int, ObjType>();
        public Dictionary<int, ObjectClass> Classes = new Dictionary<int, ObjectClass>();
        public List<Workflow> Workflows = new List<Workflow>();
        public List<ValueListItem> Items = new List<ValueListItem>();
        public Dictionary<(int, int), StoredObject> Objects = new Dictionary<(int, int), StoredObject>();
        /// <summary>IDs of destroyed objects: new objects never take them again.</summary>
        public List<(int, int)> Destroyed = new List<(int, int)>();
        public Dictionary<(MFNamedValueType, string), NamedValues> NamedValues = new Dictionary<(MFNamedValueType, string), NamedValues>();
        public List<SentMail> Outbox = new List<SentMail>();
        public List<MFiles.VAF.AppTasks.PendingTask> Tasks = new List<MFiles.VAF.AppTasks.PendingTask>();
        /// <summary>The application's event handlers, set when an application is loaded into the vault.</summary>
        public Action<VaultEvent> EventSink;
        public int TransactionCounter, MasterTransaction, CurrentTransaction;
        private int nextFileId = 1;

        public DateTime Now() => DateTime.UtcNow;

        public StoredObject Get(ObjID id) =>
            Objects.TryGetValue((id.Type, id.ID), out var o) ? o : throw new KeyNotFoundException($"Object {id.Type}-{id.ID} not found.");

        public StoredObject NewObject(int type)
        {
            var id = Objects.Keys.Concat(Destroyed).Where(k => k.Item1 == type).Select(k => k.Item2).DefaultIfEmpty(0).Max() + 1;
            var o = new StoredObject { ObjID = new ObjID { Type = type, ID = id }, Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant() };
            Objects[(type, id)] = o;
            return o;
        }

        public ObjectFile NewFile(string title, string extension, byte[] content) => new ObjectFile
        {
            ID = nextFileId++, Version = 1, Title = title, Extension = extension ?? "", Content = content ?? new byte[0],
            FileGUID = System.Guid.NewGuid().ToString("B").ToUpperInvariant(), ChangeTimeUtc = Now()
        };

        /// <summary>Runs an operation as a transaction: the store is restored when it throws.</summary>
        public T Operation<T>(Func<T> op)
        {
            int mails = Outbox.Count, tasks = Tasks.Count, outerCurrent = CurrentTransaction;
            bool outermost = outerCurrent == 0;
            var objects = outermost ? Objects.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()) : null;
            var nvs = outermost ? NamedValues.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()) : null;
            var items = Items.ToList();
            CurrentTransaction = ++TransactionCounter;
            if (outermost) MasterTransaction = CurrentTransaction;
            try { return op(); }
            catch when (outermost)
            {
                Objects = objects; NamedValues = nvs; Items = items;
                Outbox.RemoveRange(mails, Outbox.Count - mails);
                Tasks.RemoveRange(tasks, Tasks.Count - tasks);
                throw;
            }
            finally { CurrentTransaction = outerCurrent; }
        }

        public void Raise(MFEventHandlerType type, StoredObject o, Vault vault, StoredVersion v = null) =>
            EventSink?.Invoke(new VaultEvent { Type = type, ObjVer = Info(o, v ?? o.Latest).ObjVer, CurrentUserID = vault.SessionInfo.UserID, Vault = new Vault(this, -1, "(server)") });

        public void RaiseItem(ValueListItem item, Vault vault) =>
            EventSink?.Invoke(new VaultEvent { Type = MFEventHandlerType.MFEventHandlerBeforeCreateNewValueListItem, ValueListItem = item, CurrentUserID = vault.SessionInfo.UserID, Vault = new Vault(this, -1, "(server)") });

        public void CheckIn(StoredObject o, Vault vault)
        {
            Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, o, vault);
            Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, o, vault);
            o.CheckedOut = false;
        }

        /// <summary>Keeps the built-in properties: created, last modified (by), class, single file; lookups get their names.</summary>
        public void Stamp(StoredObject o, StoredVersion v, int userId, bool created)
        {
            var now = Now();
            if (created) Set(v.Props, 20, MFDataType.MFDatatypeTimestamp, now);
            Set(v.Props, 21, MFDataType.MFDatatypeTimestamp, now);
            Set(v.Props, 23, MFDataType.MFDatatypeLookup, new Lookup { ObjectType = 6, Item = userId });
            if (v.Props.SearchForProperty(22) == null) Set(v.Props, 22, MFDataType.MFDatatypeBoolean, false);
            if (v.Props.SearchForProperty(100) == null) Set(v.Props, 100, MFDataType.MFDatatypeLookup, null);
        }

        /// <summary>Gives each lookup the name of its item or object.</summary>
        public PropertyValues Named(PropertyValues props)
        {
            foreach (var p in props)
                if (p.TypedValue.Value is Lookups ls)
                    foreach (var l in ls) l.DisplayValue = DisplayName(PropertyDefs.TryGetValue(p.PropertyDef, out var pd) ? pd.ValueList : l.ObjectType, l);
            return props;
        }

        private static void Set(PropertyValues props, int id, MFDataType type, object value)
        {
            var pv = new PropertyValue { PropertyDef = id };
            pv.TypedValue.SetValue(type, value);
            props.Set(pv);
        }

        public string DisplayName(int list, Lookup l)
        {
            if (ObjTypes.TryGetValue(list, out var t) && t.RealObjectType)
                return Objects.TryGetValue((list, l.Item), out var o) ? Title(o.Latest) : "";
            if (list == 6 && l.Item < 0) return "(server)";
            return Items.FirstOrDefault(i => i.ValueListID == list && i.ID == l.Item)?.Name ?? "";
        }

        public static string Title(StoredVersion v) => v.Props.SearchForProperty(0)?.TypedValue.DisplayValue ?? "";

        public ObjectVersion Info(StoredObject o, StoredVersion v)
        {
            var ov = new ObjVer();
            ov.SetIDs(o.ObjID.Type, o.ObjID.ID, v.Version);
            return new ObjectVersion
            {
                ObjVer = ov, Title = Title(v), Files = new ObjectFiles(v.Files.Select(f => f.Clone())),
                SingleFile = v.Props.SearchForProperty(22)?.TypedValue.Value as bool? ?? false,
                ObjectCheckedOut = o.CheckedOut, Deleted = o.Deleted,
                LastModifiedUtc = v.Props.SearchForProperty(21)?.TypedValue.Value as DateTime? ?? DateTime.MinValue
            };
        }

        /// <summary>Latest versions of the objects that match every condition, at most maxResults (0: all).</summary>
        public List<ObjectVersion> Search(IEnumerable<SearchCondition> conditions, int maxResults)
        {
            var found = Objects.Values.Where(o => conditions.All(c => Matches(c, o.ObjID, o.Latest.Props, o.Deleted, o.CheckedOut)))
                .OrderBy(o => o.ObjID.Type).ThenBy(o => o.ObjID.ID).Select(o => Info(o, o.Latest));
            return (maxResults > 0 ? found.Take(maxResults) : found).ToList();
        }

        public static bool Matches(SearchCondition c, ObjID id, PropertyValues props, bool deleted, bool checkedOut)
        {
            if (c.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue)
            {
                switch (c.Expression.DataStatusValueType)
                {
                    case MFStatusType.MFStatusTypeObjectTypeID: return Compare(c, Number(id.Type));
                    case MFStatusType.MFStatusTypeObjectID: return Compare(c, Number(id.ID));
                    case MFStatusType.MFStatusTypeDeleted: return Compare(c, Bool(deleted));
                    case MFStatusType.MFStatusTypeCheckedOut: return Compare(c, Bool(checkedOut));
                    // Only these four status values can match here; any other status condition,
                    // which M-Files does evaluate, never matches in this stub.
                    default: return false;
                }
            }
            return Compare(c, props.SearchForProperty(c.Expression.DataPropertyValuePropertyDef)?.TypedValue ?? new TypedValue());
        }

        private static TypedValue Number(int n) { var t = new TypedValue(); t.SetValue(MFDataType.MFDatatypeInteger, n); return t; }
        private static TypedValue Bool(bool b) { var t = new TypedValue(); t.SetValue(MFDataType.MFDatatypeBoolean, b); return t; }

        private static bool Compare(SearchCondition c, TypedValue actual)
        {
            var wanted = c.TypedValue;
            bool equal, contains;
            int order = 0;
            if (wanted.Value is Lookups wl)
            {
                var ids = actual.Value is Lookups al ? al.Select(l => l.Item).ToList() : actual.Value != null ? new List<int> { Convert.ToInt32(actual.Value) } : new List<int>();
                equal = contains = wl.Count == 0 ? ids.Count == 0 : wl.Any(l => ids.Contains(l.Item));
            }
            else if (wanted.IsNULL() || actual.IsNULL())
            {
                equal = wanted.IsNULL() && actual.IsNULL();
                contains = wanted.IsNULL();
            }
            else
            {
                object a = actual.Value, w = TypedValue.Convert(actual.DataType, wanted.Value is Lookups ? null : wanted.Value);
                if (a is Lookups al2) a = al2.Count > 0 ? al2[1].Item : (object)null;
                equal = Equals(a, w) || string.Equals(a?.ToString(), w?.ToString(), StringComparison.OrdinalIgnoreCase);
                contains = (a?.ToString() ?? "").IndexOf(w?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                order = a is IComparable ca && w != null && a.GetType() == w.GetType() ? ca.CompareTo(w)
                    : string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(w, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            switch (c.ConditionType)
            {
                case MFConditionType.MFConditionTypeEqual: return equal;
                case MFConditionType.MFConditionTypeNotEqual: return !equal;
                case MFConditionType.MFConditionTypeContains: return contains;
                case MFConditionType.MFConditionTypeNotContains: return !contains;
                case MFConditionType.MFConditionTypeGreaterThan: return !actual.IsNULL() && order > 0;
                case MFConditionType.MFConditionTypeLessThan: return !actual.IsNULL() && order < 0;
                case MFConditionType.MFConditionTypeGreaterThanOrEqual: return !actual.IsNULL() && order >= 0;
                case MFConditionType.MFConditionTypeLessThanOrEqual: return !actual.IsNULL() && order <= 0;
                // Condition types other than these eight, such as starts-with, which M-Files
                // supports, never match in this stub.
                default: return false;
            }
        }

        #region The vault description
        public static VaultStore FromJson(string json)
        {
            var d = JObject.Parse(json);
            var s = new VaultStore { Name = (string)d["name"] ?? "Vault", Guid = (string)d["guid"] ?? System.Guid.NewGuid().ToString("B").ToUpperInvariant() };
            // Only these four built-in lists exist up front; object type 0, which is Document in
            // M-Files, exists here only if the description declares it.
            s.ObjTypes[1] = new ObjType { ID = 1, NameSingular = "Class", NamePlural = "Classes" };
            s.ObjTypes[6] = new ObjType { ID = 6, NameSingular = "User", NamePlural = "Users" };
            s.ObjTypes[7] = new ObjType { ID = 7, NameSingular = "Workflow", NamePlural = "Workflows" };
            s.ObjTypes[8] = new ObjType { ID = 8, NameSingular = "State", NamePlural = "States" };
            foreach (var t in d["objectTypes"] ?? new JArray())
                s.ObjTypes[(int)t["id"]] = new ObjType { ID = (int)t["id"], NameSingular = (string)t["name"], NamePlural = (string)t["plural"] ?? (string)t["name"], Alias = (string)t["alias"], RealObjectType = true };
            foreach (var l in d["valueLists"] ?? new JArray())
            {
                s.ObjTypes[(int)l["id"]] = new ObjType { ID = (int)l["id"], NameSingular = (string)l["name"], NamePlural = (string)l["name"], Alias = (string)l["alias"] };
                foreach (var i in l["items"] ?? new JArray())
                    s.Items.Add(new ValueListItem { ValueListID = (int)l["id"], ID = (int)i["id"], Name = (string)i["name"], Alias = (string)i["alias"] });
            }
            foreach (var w in d["workflows"] ?? new JArray())
            {
                s.Workflows.Add(new Workflow { ID = (int)w["id"], Alias = (string)w["alias"] });
                s.Items.Add(new ValueListItem { ValueListID = 7, ID = (int)w["id"], Name = (string)w["name"], Alias = (string)w["alias"] });
                foreach (var st in w["states"] ?? new JArray())
                    s.Items.Add(new ValueListItem { ValueListID = 8, ID = (int)st["id"], Name = (string)st["name"], Alias = (string)st["alias"] });
            }
            void Builtin(int id, string name, MFDataType type, int list = 0) =>
                s.PropertyDefs[id] = new PropertyDef { ID = id, Name = name, DataType = type, ValueList = list, Predefined = true };
            // Only these built-in property definitions exist in this stub; M-Files predefines many
            // more, which here are unknown unless the description declares them.
            Builtin(0, "Name or title", MFDataType.MFDatatypeText);
            Builtin(20, "Created", MFDataType.MFDatatypeTimestamp);
            Builtin(21, "Last modified", MFDataType.MFDatatypeTimestamp);
            Builtin(22, "Single file", MFDataType.MFDatatypeBoolean);
            Builtin(23, "Last modified by", MFDataType.MFDatatypeLookup, 6);
            Builtin(37, "Is template", MFDataType.MFDatatypeBoolean);
            Builtin(38, "Workflow", MFDataType.MFDatatypeLookup, 7);
            Builtin(39, "State", MFDataType.MFDatatypeLookup, 8);
            Builtin(100, "Class", MFDataType.MFDatatypeLookup, 1);
            foreach (var p in d["propertyDefs"] ?? new JArray())
                s.PropertyDefs[(int)p["id"]] = new PropertyDef
                {
                    ID = (int)p["id"], Name = (string)p["name"], Alias = (string)p["alias"], GUID = (string)p["guid"],
                    DataType = (MFDataType)Enum.Parse(typeof(MFDataType), "MFDatatype" + (string)p["dataType"]),
                    ValueList = p["valueList"] == null ? 0 : s.ListID(p["valueList"]),
                    Predefined = (bool?)p["predefined"] ?? false,
                    AutomaticValueType = p["automaticValueType"] == null ? MFAutomaticValueType.MFAutomaticValueTypeNone
                        : (MFAutomaticValueType)Enum.Parse(typeof(MFAutomaticValueType), "MFAutomaticValueType" + (string)p["automaticValueType"])
                };
            foreach (var c in d["classes"] ?? new JArray())
            {
                var cl = new ObjectClass { ID = (int)c["id"], Name = (string)c["name"], Alias = (string)c["alias"], ObjectType = s.ListID(c["objectType"] ?? 0) };
                cl.AssociatedPropertyDefs.Add(-1, new AssociatedPropertyDef { PropertyDef = 0, Required = true });
                foreach (var a in c["properties"] ?? new JArray())
                    cl.AssociatedPropertyDefs.Add(-1, new AssociatedPropertyDef { PropertyDef = s.PropertyID(a["property"]), Required = (bool?)a["required"] ?? false });
                s.Classes[cl.ID] = cl;
                s.Items.Add(new ValueListItem { ValueListID = 1, ID = cl.ID, Name = cl.Name, Alias = cl.Alias });
            }
            foreach (var u in d["users"] ?? new JArray())
                s.Items.Add(new ValueListItem { ValueListID = 6, ID = (int)u["id"], Name = (string)u["name"] });
            foreach (var o in d["objects"] ?? new JArray())
            {
                var type = s.ListID(o["type"] ?? 0);
                var so = new StoredObject { ObjID = new ObjID { Type = type, ID = (int)o["id"] }, Guid = (string)o["guid"] ?? System.Guid.NewGuid().ToString("B").ToUpperInvariant() };
                var v = new StoredVersion { Version = 1, Props = s.ParseProperties(o) };
                foreach (var f in o["files"] ?? new JArray())
                    v.Files.Add(s.NewFile((string)f["title"], (string)f["extension"], System.Text.Encoding.UTF8.GetBytes((string)f["content"] ?? "")));
                so.Versions.Add(v);
                s.Objects[(type, so.ObjID.ID)] = so;
            }
            foreach (var o in s.Objects.Values) s.Stamp(o, o.Latest, -1, created: true);
            return s;
        }

        /// <summary>Properties as the description and the host's operations give them: {"alias or ID": value}; "class" names the class.</summary>
        public PropertyValues ParseProperties(JToken o)
        {
            var props = new PropertyValues();
            if (o["class"] != null) Set(props, 100, MFDataType.MFDatatypeLookup, new Lookup { ObjectType = 1, Item = ClassID(o["class"]) });
            foreach (var kv in (JObject)o["properties"] ?? new JObject())
            {
                var pd = PropertyDefs[PropertyID(kv.Key)];
                object value = kv.Value.Type == JTokenType.Null ? null : (object)kv.Value.ToObject<object>();
                if (pd.BasedOnValueList && value != null)
                {
                    var ls = new Lookups();
                    foreach (var i in kv.Value is JArray arr ? arr.ToList() : new List<JToken> { kv.Value })
                        ls.Add(-1, new Lookup { ObjectType = pd.ValueList, Item = ItemID(pd.ValueList, i) });
                    value = ls;
                }
                Set(props, pd.ID, pd.DataType, value);
            }
            return props;
        }

        public int PropertyID(object key) => Resolve(key, PropertyDefs.Values.Select(p => (p.ID, p.Alias)));
        public int ListID(object key) => Resolve(key, ObjTypes.Values.Select(p => (p.ID, p.Alias)));
        public int ClassID(object key) => Resolve(key, Classes.Values.Select(p => (p.ID, p.Alias)));
        public int ItemID(int list, object key) => ObjTypes.TryGetValue(list, out var t) && t.RealObjectType ? Convert.ToInt32(key.ToString())
            : Resolve(key, Items.Where(i => i.ValueListID == list).Select(i => (i.ID, i.Alias ?? i.Name)));

        private static int Resolve(object key, IEnumerable<(int ID, string Alias)> all)
        {
            var text = key.ToString();
            if (int.TryParse(text, out var id)) return id;
            foreach (var x in all) if (x.Alias == text) return x.ID;
            throw new KeyNotFoundException($"\"{text}\" names nothing in the vault.");
        }
        #endregion
    }
}
