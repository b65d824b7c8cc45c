// Stand-in for the Vault Application Framework's MFiles.VAF.Common: ObjVerEx (an object version with
// its properties held in memory until saved), the search and property-value builders and the
// event handler environment. Not the real framework.
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFilesAPI;

namespace MFiles.VAF.Common
{
    public class ObjVerEx
    {
        private PropertyValues properties;
        private ObjectVersion info;

        public ObjVerEx(Vault vault, int objType, int id, int version = -1)
        {
            Vault = vault;
            var o = vault.Store.Get(new ObjID { Type = objType, ID = id });
            ObjVer = new ObjVer();
            ObjVer.SetIDs(objType, id, o.Version(version).Version);
        }

        public ObjVerEx(Vault vault, ObjVer objVer) : this(vault, objVer.Type, objVer.ID, objVer.Version) { }

        public Vault Vault { get; }
        public ObjVer ObjVer { get; private set; }
        public ObjID ObjID => ObjVer.ObjID;
        public int Type => ObjVer.Type;
        public int ID => ObjVer.ID;
        public int Version => ObjVer.Version;
        public ObjectVersion Info => info ?? (info = Vault.ObjectOperations.GetObjectInfo(ObjVer, false));
        public string Title => Info.Title;
        public int Class => Properties.SearchForProperty(100)?.TypedValue.GetValueAsLookup()?.Item ?? -1;
        public PropertyValues Properties
        {
            get => properties ?? (properties = Vault.ObjectPropertyOperations.GetProperties(ObjVer));
            set => properties = value;
        }

        /// <summary>The newest version before this one, or null.</summary>
        public ObjVerEx PreviousVersion
        {
            get
            {
                var earlier = Vault.Store.Get(ObjID).Versions.Where(v => v.Version < Version).Select(v => v.Version).DefaultIfEmpty(0).Max();
                return earlier > 0 ? new ObjVerEx(Vault, Type, ID, earlier) : null;
            }
        }

        public void Refresh() { properties = null; info = null; }

        public PropertyValue GetProperty(MFIdentifier propertyDef) => Properties.SearchForProperty(propertyDef);
        public bool HasProperty(MFIdentifier propertyDef) => GetProperty(propertyDef) != null;
        public bool HasValue(MFIdentifier propertyDef) => GetProperty(propertyDef)?.TypedValue.IsNULL() == false;
        public string GetPropertyText(MFIdentifier propertyDef) => GetProperty(propertyDef)?.TypedValue.DisplayValue ?? "";
        public DateTime? GetPropertyAsDateTime(MFIdentifier propertyDef) => GetProperty(propertyDef)?.TypedValue.Value as DateTime?;
        public Lookups GetLookups(MFIdentifier propertyDef) => GetProperty(propertyDef)?.TypedValue.GetValueAsLookups() ?? new Lookups();
        public IEnumerable<Lookup> GetLookupsFromProperty(MFIdentifier propertyDef) => GetLookups(propertyDef);

        public void SetProperty(MFIdentifier propertyDef, MFDataType dataType, object value)
        {
            var pv = new PropertyValue { PropertyDef = propertyDef };
            pv.TypedValue.SetValue(dataType, value);
            Properties.Set(pv);
        }

        public void SetProperty(PropertyValue propertyValue) => Properties.Set(propertyValue.Clone());
        public void RemoveProperty(MFIdentifier propertyDef) => Properties.RemoveProperty(propertyDef);

        public bool HasLookup(MFIdentifier propertyDef, int item) => GetLookups(propertyDef).GetLookupIndexByItem(item) != -1;

        public void AddLookup(MFIdentifier propertyDef, ObjVer objVer, bool exactVersion = false)
        {
            var pd = Vault.PropertyDefOperations.GetPropertyDef(propertyDef);
            var lookups = GetLookups(propertyDef);
            if (pd.DataType == MFDataType.MFDatatypeLookup) lookups = new Lookups();
            lookups.Add(-1, new Lookup { ObjectType = objVer.Type, Item = objVer.ID, Version = exactVersion ? objVer.Version : -1 });
            SetProperty(propertyDef, pd.DataType, lookups);
        }

        /// <summary>Adds the item (an item or object ID of the property's list) to the property's lookups.</summary>
        public void AddLookup(MFIdentifier propertyDef, int item)
        {
            var ov = new ObjVer();
            ov.SetIDs(Vault.PropertyDefOperations.GetPropertyDef(propertyDef).ValueList, item, -1);
            AddLookup(propertyDef, ov);
        }

        /// <summary>Saves the properties: in place on a checked-out version, else through check-out and check-in.</summary>
        public void SaveProperties(PropertyValues propertyValues = null)
        {
            if (propertyValues != null) Properties = propertyValues.Clone();
            var current = Properties.Clone();
            if (Info.ObjectCheckedOut && Vault.Store.Get(ObjID).Latest.Version == Version)
            {
                Vault.ObjectPropertyOperations.SetAllProperties(ObjVer, true, current);
            }
            else
            {
                var checkedOut = Vault.ObjectOperations.CheckOut(ObjID);
                Vault.ObjectPropertyOperations.SetAllProperties(checkedOut.ObjVer, true, current);
                ObjVer = Vault.ObjectOperations.CheckIn(checkedOut.ObjVer).ObjVer;
            }
            Refresh();
        }

        public void SaveProperty(MFIdentifier propertyDef, MFDataType dataType, object value)
        {
            SetProperty(propertyDef, dataType, value);
            SaveProperties();
        }

        public void CheckOut() { ObjVer = Vault.ObjectOperations.CheckOut(ObjID).ObjVer; Refresh(); }

        public void ForceUndoCheckout() { Vault.ObjectOperations.UndoCheckout(ObjVer); ObjVer = Vault.ObjectOperations.GetObjectInfo(ObjVer, true).ObjVer; Refresh(); }

        /// <summary>Replaces the content of the checked-out version's single file.</summary>
        public void ReplaceFileContent(System.IO.Stream content)
        {
            var ms = new System.IO.MemoryStream();
            content.CopyTo(ms);
            Vault.ObjectFileOperations.UploadFile(ObjVer, Info.Files[1].FileVer, ms.ToArray());
            Refresh();
        }

        public void CheckIn() { ObjVer = Vault.ObjectOperations.CheckIn(ObjVer).ObjVer; Refresh(); }

        /// <summary>Sets last modified by at once, on the stored version.</summary>
        public void SetModifiedBy(int userId)
        {
            var tv = new TypedValue();
            tv.SetValueToLookup(new Lookup { ObjectType = 6, Item = userId });
            Vault.ObjectPropertyOperations.SetLastModificationInfoAdmin(ObjVer, true, tv, false, null);
            Refresh();
        }

        /// <summary>Sets the state, and the workflow when one is given (else the workflow stays).</summary>
        public void SetWorkflowState(MFIdentifier workflow, MFIdentifier state)
        {
            var item = Vault.Store.Items.First(i => i.ValueListID == 8 && i.ID == state);
            if (workflow != null) SetProperty(38, MFDataType.MFDatatypeLookup, new Lookup { ObjectType = 7, Item = workflow.ID });
            SetProperty(39, MFDataType.MFDatatypeLookup, new Lookup { ObjectType = 8, Item = item.ID });
        }

        /// <summary>A new object with this version's properties and files; checked out unless asked otherwise.</summary>
        public ObjVerEx CreateCopy(ObjectCopyOptions options)
        {
            var copy = Vault.ObjectOperations.CopyObject(ObjVer, Properties, options.CheckInObject);
            return new ObjVerEx(Vault, copy.ObjVer);
        }

        /// <summary>The objects this version refers to through the property (all lookup properties when null).</summary>
        public List<ObjVerEx> GetDirectReferences(MFIdentifier propertyDef = null, bool includeDeleted = false, bool latestVersions = true)
        {
            var result = new List<ObjVerEx>();
            foreach (var pv in Properties.Where(p => propertyDef == null || p.PropertyDef == propertyDef))
                foreach (var l in pv.TypedValue.Value is Lookups ls ? ls : new Lookups())
                    if (Vault.Store.ObjTypes.TryGetValue(l.ObjectType, out var t) && t.RealObjectType
                        && Vault.Store.Objects.TryGetValue((l.ObjectType, l.Item), out var o) && (includeDeleted || !o.Deleted))
                        result.Add(new ObjVerEx(Vault, l.ObjectType, l.Item));
            return result;
        }

        /// <summary>Objects (of the type and class when given) whose property (any when null) refers to this object.</summary>
        public List<ObjVerEx> GetIndirectReferences(MFIdentifier propertyDef = null, MFIdentifier objType = null, MFIdentifier objClass = null)
        {
            var result = new List<ObjVerEx>();
            foreach (var o in Vault.Store.Objects.Values.Where(o => !o.Deleted && (objType == null || o.ObjID.Type == objType)))
            {
                var props = o.Latest.Props;
                if (objClass != null && props.SearchForProperty(100)?.TypedValue.GetValueAsLookup()?.Item != objClass) continue;
                if (props.Any(p => (propertyDef == null || p.PropertyDef == propertyDef) && p.TypedValue.Value is Lookups ls
                        && ls.Any(l => l.ObjectType == Type && l.Item == ID)))
                    result.Add(new ObjVerEx(Vault, o.ObjID.Type, o.ObjID.ID));
            }
            return result;
        }

        public ExpandedPlaceholderTemplate ExpandPlaceholders(string template, PlaceholderTemplateSettings settings = null) =>
            PlaceholderEngine.Expand(this, template, settings ?? new PlaceholderTemplateSettings());

        public string ExpandPlaceholderText(string text, bool hideMissingValues = false, bool useNumericDigitGrouping = false) =>
            ExpandPlaceholders(text, new PlaceholderTemplateSettings { HideMissingValues = hideMissingValues, UseNumericDigitGrouping = useNumericDigitGrouping }).Text;

        public override string ToString() => $"{Title} ({Type}-{ID}-{Version})";
        /// <summary>Two of the same object version are equal.</summary>
        public override bool Equals(object obj) => obj is ObjVerEx other && other.ObjVer.ToString() == ObjVer.ToString();
        public override int GetHashCode() => ObjVer.ToString().GetHashCode();
    }

    public class ObjectSearchResults : ComCollection<ObjectVersion>
    {
        internal ObjectSearchResults(IEnumerable<ObjectVersion> found) { items.AddRange(found); }
    }

    public class MFSearchBuilder
    {
        public MFSearchBuilder(Vault vault, SearchConditions conditions = null)
        {
            Vault = vault;
            if (conditions != null) Conditions.AppendFromExpressionEx(conditions);
        }

        public Vault Vault { get; }
        public SearchConditions Conditions { get; } = new SearchConditions();

        private MFSearchBuilder Status(MFStatusType type, MFDataType dataType, object value)
        {
            var c = new SearchCondition();
            c.Expression.SetStatusValueExpression(type, null);
            c.TypedValue.SetValue(dataType, value);
            Conditions.Add(-1, c);
            return this;
        }

        public MFSearchBuilder ObjType(MFIdentifier objType)
        {
            objType.Resolve(Vault, typeof(MFilesAPI.ObjType));
            return Status(MFStatusType.MFStatusTypeObjectTypeID, MFDataType.MFDatatypeLookup, new Lookup { Item = objType.ID });
        }
        public MFSearchBuilder Object(MFIdentifier id) => Status(MFStatusType.MFStatusTypeObjectID, MFDataType.MFDatatypeInteger, id.ID);
        public MFSearchBuilder Deleted(bool deleted) => Status(MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, deleted);
        public MFSearchBuilder IsCheckedOut(bool checkedOut) => Status(MFStatusType.MFStatusTypeCheckedOut, MFDataType.MFDatatypeBoolean, checkedOut);

        public MFSearchBuilder Property(MFIdentifier propertyDef, MFDataType dataType, object value, MFConditionType conditionType = MFConditionType.MFConditionTypeEqual)
        {
            var c = new SearchCondition { ConditionType = conditionType };
            c.Expression.SetPropertyValueExpression(propertyDef, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            c.TypedValue.SetValue(dataType, value);
            Conditions.Add(-1, c);
            return this;
        }

        public ObjectSearchResults Find(int maxResults = 0) => new ObjectSearchResults(Vault.Store.Search(Conditions, maxResults));

        /// <summary>
        /// The flags, sortResults and searchTimeoutInSeconds arguments are ignored in this stub,
        /// while the framework's FindEx passes them on to the vault search.
        /// </summary>
        public List<ObjVerEx> FindEx(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone, bool sortResults = true, int maxResults = 0, int searchTimeoutInSeconds = 0) =>
            Find(maxResults).Select(v => new ObjVerEx(Vault, v.ObjVer)).ToList();
    }

    public class MFPropertyValuesBuilder
    {
        /// <summary>
        /// The vault argument is not kept in this stub, unlike the framework builder, which uses it
        /// to resolve identifiers.
        /// </summary>
        public MFPropertyValuesBuilder(Vault vault, PropertyValues values = null)
        {
            Values = values?.Clone() ?? new PropertyValues();
        }
        public PropertyValues Values { get; }

        public MFPropertyValuesBuilder Add(MFIdentifier propertyDef, MFDataType dataType, object value)
        {
            var pv = new PropertyValue { PropertyDef = propertyDef };
            pv.TypedValue.SetValue(dataType, value);
            Values.Set(pv);
            return this;
        }
    }

    /// <summary>What a handler is told of the event: the vault, the version being saved, the acting user.</summary>
    public class EventHandlerEnvironment
    {
        public MFEventHandlerType EventType { get; set; }
        public Vault Vault { get; set; }
        public ObjVerEx ObjVerEx { get; set; }
        public ValueListItem ValueListItem { get; set; }
        public int CurrentUserID { get; set; }
        public TypedValue CurrentTransactionID { get; set; }
        public TypedValue MasterTransactionID { get; set; }
    }
}
