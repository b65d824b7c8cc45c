// Stand-in for the M-Files server (MFilesAPI.Vault): an in-memory vault with object versions,
// files, search, named value storage and the events that object operations raise. A Vault is a
// session (a user, or the server with user -1) over one shared store. Not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
    public class Vault
    {
        internal readonly VaultStore Store;
        public SessionInfo SessionInfo { get; }
        public string Name => Store.Name;

        internal Vault(VaultStore store, int userId, string accountName)
        {
            Store = store;
            SessionInfo = new SessionInfo { VaultGUID = store.Guid, UserID = userId, AccountName = accountName };
        }

        /// <summary>The server's session (user -1) over a vault built from the stand-in's JSON description.</summary>
        public static Vault FromJson(string json) => new Vault(VaultStore.FromJson(json), -1, "(server)");

        /// <summary>A user's session over the same vault: the operations it starts carry that user.</summary>
        public Vault AsUser(int userId) => new Vault(Store, userId, Store.DisplayName(6, new Lookup { Item = userId }));

        public ObjectOperations ObjectOperations => new ObjectOperations(this);
        public ObjectPropertyOperations ObjectPropertyOperations => new ObjectPropertyOperations(this);
        public ObjectFileOperations ObjectFileOperations => new ObjectFileOperations(this);
        public PropertyDefOperations PropertyDefOperations => new PropertyDefOperations(Store);
        public ClassOperations ClassOperations => new ClassOperations(Store);
        public ObjectTypeOperations ObjectTypeOperations => new ObjectTypeOperations(Store);
        public ValueListOperations ValueListOperations => new ValueListOperations(Store);
        public ValueListItemOperations ValueListItemOperations => new ValueListItemOperations(this);
        public WorkflowOperations WorkflowOperations => new WorkflowOperations(Store);
        public NamedValueStorageOperations NamedValueStorageOperations => new NamedValueStorageOperations(Store);
        public NotificationOperations NotificationOperations => new NotificationOperations(Store);
        public List<SentMail> Outbox => Store.Outbox;
        public string GetGUID() => Store.Guid;

        /// <summary>The host's part: properties in the vault description's format {"class":..., "properties":{"alias or ID": value}}.</summary>
        public PropertyValues PropertiesFromJson(string json) => Store.ParseProperties(Newtonsoft.Json.Linq.JObject.Parse(json));
    }

    public class SentMail
    {
        public List<string> Receivers { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>What an event handler is told of the operation that raised it.</summary>
    public class VaultEvent
    {
        public MFEventHandlerType Type { get; set; }
        public ObjVer ObjVer { get; set; }
        public ValueListItem ValueListItem { get; set; }
        public int CurrentUserID { get; set; }
        public Vault Vault { get; set; }
    }

    public class ObjectOperations
    {
        private readonly Vault vault;
        private VaultStore Store => vault.Store;
        internal ObjectOperations(Vault vault) { this.vault = vault; }

        /// <summary>Creates an object (version 1), raising 28, 4 and 67 on it, and checks it in.</summary>
        public ObjectVersion CreateNewObjectEx(int objType, PropertyValues properties, SourceObjectFiles files = null, bool singleFile = false, bool checkIn = true)
        {
            return Store.Operation(() =>
            {
                var o = Store.NewObject(objType);
                var v = new StoredVersion { Version = 1, Props = properties?.Clone() ?? new PropertyValues() };
                if (v.Props.SearchForProperty(22) == null) v.Props.Set(new PropertyValue { PropertyDef = 22, TypedValue = Bool(singleFile) });
                foreach (var f in files ?? new SourceObjectFiles()) v.Files.Add(Store.NewFile(f.Title, f.Extension, f.Content));
                o.Versions.Add(v);
                o.CheckedOut = true;
                Store.Stamp(o, v, vault.SessionInfo.UserID, created: true);
                // Only Before events are raised here and at check-in; M-Files also raises the
                // matching After events, such as after create-new-object finalize and after
                // check-in, which no operation in this stub raises.
                Store.Raise(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, o, vault);
                if (checkIn) Store.CheckIn(o, vault);
                return Store.Info(o, o.Latest);
            });
        }

        private static TypedValue Bool(bool b) { var t = new TypedValue(); t.SetValue(MFDataType.MFDatatypeBoolean, b); return t; }

        public int CreateNewObjectExQuick(int objType, PropertyValues properties) => CreateNewObjectEx(objType, properties).ObjVer.ID;

        public ObjectVersion CheckOut(ObjID objID)
        {
            return Store.Operation(() =>
            {
                var o = Store.Get(objID);
                if (o.CheckedOut) throw new InvalidOperationException($"Object {objID} is already checked out.");
                Store.Raise(MFEventHandlerType.MFEventHandlerBeforeCheckOut, o, vault);
                var latest = o.Latest;
                var v = latest.Clone();
                v.Version = latest.Version + 1;
                o.Versions.Add(v);
                o.CheckedOut = true;
                return Store.Info(o, v);
            });
        }

        /// <summary>Checks in the checked-out version, raising 4 and 67 on it.</summary>
        public ObjectVersion CheckIn(ObjVer objVer)
        {
            return Store.Operation(() =>
            {
                var o = Store.Get(objVer.ObjID);
                if (!o.CheckedOut) throw new InvalidOperationException($"Object {objVer.ObjID} is not checked out.");
                Store.Stamp(o, o.Latest, vault.SessionInfo.UserID, created: false);
                Store.CheckIn(o, vault);
                return Store.Info(o, o.Latest);
            });
        }

        /// <summary>
        /// Undoing a checkout raises no event and runs outside a transaction here, whereas M-Files
        /// raises before and after undo-checkout events around it.
        /// </summary>
        public void UndoCheckout(ObjVer objVer)
        {
            var o = Store.Get(objVer.ObjID);
            if (o.CheckedOut && o.Versions.Count > 1) o.Versions.RemoveAt(o.Versions.Count - 1);
            o.CheckedOut = false;
        }

        public ObjectVersion DeleteObject(ObjID objID)
        {
            return Store.Operation(() =>
            {
                var o = Store.Get(objID);
                Store.Raise(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, o, vault);
                o.Deleted = true;
                return Store.Info(o, o.Latest);
            });
        }

        /// <summary>Destroys the object (raising 12), or one version of it that is not the latest (raising 31 on it).</summary>
        public void DestroyObject(ObjID objID, bool destroyAllVersions, int objectVersion)
        {
            Store.Operation(() =>
            {
                var o = Store.Get(objID);
                if (!destroyAllVersions)
                {
                    var v = o.Version(objectVersion);
                    if (v == o.Latest) throw new InvalidOperationException($"Version {objID}-{v.Version} is the latest; destroy the object instead.");
                    Store.Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion, o, vault, v);
                    return o.Versions.Remove(v);
                }
                Store.Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, o, vault);
                Store.Destroyed.Add((o.ObjID.Type, o.ObjID.ID));
                return Store.Objects.Remove((o.ObjID.Type, o.ObjID.ID));
            });
        }

        public ObjID GetObjIDByGUID(string guid)
        {
            var o = Store.Objects.Values.FirstOrDefault(x => string.Equals(x.Guid.Trim('{', '}'), guid.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
            if (o == null) throw new KeyNotFoundException($"No object with GUID {guid}.");
            return o.ObjID;
        }

        public ObjectVersion GetObjectInfo(ObjVer objVer, bool latestVersion, bool updateFromServer = false)
        {
            var o = Store.Get(objVer.ObjID);
            return Store.Info(o, latestVersion ? o.Latest : o.Version(objVer.Version));
        }

        public ObjectVersion GetLatestObjectVersionAndProperties(ObjID objID, bool allowCheckedOut) => Store.Info(Store.Get(objID), Store.Get(objID).Latest);

        /// <summary>A copy of the object's version with its properties and files, checked out unless checked in on request.</summary>
        public ObjectVersion CopyObject(ObjVer source, PropertyValues properties, bool checkIn)
        {
            var src = Store.Get(source.ObjID);
            var sv = src.Version(source.Version);
            var files = new SourceObjectFiles();
            foreach (var f in sv.Files) files.Add(-1, new SourceObjectFile { Title = f.Title, Extension = f.Extension, Content = f.Content });
            return CreateNewObjectEx(src.ObjID.Type, properties ?? sv.Props, files, false, checkIn);
        }
    }

    public class SourceObjectFile
    {
        public string Title { get; set; }
        public string Extension { get; set; }
        public byte[] Content { get; set; }
    }
    public class SourceObjectFiles : ComCollection<SourceObjectFile> { }

    public class ObjectPropertyOperations
    {
        private readonly Vault vault;
        internal ObjectPropertyOperations(Vault vault) { this.vault = vault; }

        public PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = false)
        {
            var o = vault.Store.Get(objVer.ObjID);
            return vault.Store.Named(o.Version(objVer.Version).Props.Clone());
        }

        /// <summary>Writes all properties of a checked-out version; modified-by becomes this session's user.</summary>
        public ObjectVersion SetAllProperties(ObjVer objVer, bool allowModifyingCheckedInObject, PropertyValues properties)
        {
            var o = vault.Store.Get(objVer.ObjID);
            var v = o.Version(objVer.Version);
            // allowModifyingCheckedInObject is ignored here: a checked-in version always throws,
            // while M-Files with that flag set changes the checked-in object; no set-properties
            // events are raised either, unlike M-Files, which raises them before and after the
            // change.
            if (!o.CheckedOut || v != o.Latest) throw new InvalidOperationException($"Version {objVer} is not checked out.");
            v.Props = properties.Clone();
            vault.Store.Stamp(o, v, vault.SessionInfo.UserID, created: false);
            return vault.Store.Info(o, v);
        }

        public ObjectVersion SetProperties(ObjVer objVer, PropertyValues properties)
        {
            var v = vault.Store.Get(objVer.ObjID).Version(objVer.Version);
            var all = v.Props.Clone();
            foreach (var p in properties) all.Set(p.Clone());
            return SetAllProperties(objVer, false, all);
        }

        public void SetLastModificationInfoAdmin(ObjVer objVer, bool updateLastModifiedBy, TypedValue lastModifiedBy, bool updateLastModified, TypedValue lastModified)
        {
            var v = vault.Store.Get(objVer.ObjID).Version(objVer.Version);
            if (updateLastModifiedBy) v.Props.Set(new PropertyValue { PropertyDef = 23, TypedValue = lastModifiedBy.Clone() });
            if (updateLastModified) v.Props.Set(new PropertyValue { PropertyDef = 21, TypedValue = lastModified.Clone() });
        }
    }

    public class ObjectFileOperations
    {
        private readonly Vault vault;
        internal ObjectFileOperations(Vault vault) { this.vault = vault; }

        private StoredVersion CheckedOut(ObjVer objVer)
        {
            var o = vault.Store.Get(objVer.ObjID);
            if (!o.CheckedOut) throw new InvalidOperationException($"Object {objVer.ObjID} is not checked out.");
            return o.Latest;
        }

        public ObjectFiles GetFiles(ObjVer objVer) => new ObjectFiles(vault.Store.Get(objVer.ObjID).Version(objVer.Version).Files.Select(f => f.Clone()));
        public ObjectFiles GetFilesForModificationInEventHandler(ObjVer objVer) => new ObjectFiles(CheckedOut(objVer).Files.Select(f => f.Clone()));

        public ObjectFile AddFile(ObjVer objVer, Vault vault, string title, string extension, Stream content)
        {
            var ms = new MemoryStream();
            content.CopyTo(ms);
            var f = this.vault.Store.NewFile(title, extension, ms.ToArray());
            CheckedOut(objVer).Files.Add(f);
            return f.Clone();
        }

        public void RemoveFile(ObjVer objVer, FileVer fileVer) => CheckedOut(objVer).Files.RemoveAll(f => f.ID == fileVer.ID);

        public void RenameFile(ObjVer objVer, FileVer fileVer, string title, string extension, bool logChange)
        {
            var f = CheckedOut(objVer).Files.First(x => x.ID == fileVer.ID);
            f.Title = title; f.Extension = extension; f.Version++;
        }

        public void UploadFile(ObjVer objVer, FileVer fileVer, byte[] content)
        {
            var f = CheckedOut(objVer).Files.First(x => x.ID == fileVer.ID);
            f.Content = content; f.Version++; f.ChangeTimeUtc = vault.Store.Now();
        }

        public byte[] DownloadFile(ObjectFile file) => file.Content;
    }

    public class PropertyDefOperations
    {
        private readonly VaultStore store;
        internal PropertyDefOperations(VaultStore store) { this.store = store; }
        public IEnumerable<PropertyDef> GetPropertyDefs() => store.PropertyDefs.Values.ToList();
        public PropertyDef GetPropertyDef(int id) => store.PropertyDefs.TryGetValue(id, out var p) ? p : throw new KeyNotFoundException($"Property definition {id} not found.");
        public int GetPropertyDefIDByAlias(string alias) => store.PropertyDefs.Values.FirstOrDefault(p => p.Alias == alias)?.ID ?? -1;
        public int GetPropertyDefIDByGUID(string guid) =>
            store.PropertyDefs.Values.FirstOrDefault(p => p.GUID != null && Guid.Parse(p.GUID) == Guid.Parse(guid))?.ID ?? throw new KeyNotFoundException($"Property definition {guid} not found.");
    }

    public class ClassOperations
    {
        private readonly VaultStore store;
        internal ClassOperations(VaultStore store) { this.store = store; }
        public ObjectClasses GetAllObjectClasses() { var c = new ObjectClasses(); foreach (var x in store.Classes.Values) c.Add(-1, x); return c; }
        public ObjectClass GetObjectClass(int id) => store.Classes.TryGetValue(id, out var c) ? c : throw new KeyNotFoundException($"Class {id} not found.");
        public int GetObjectClassIDByAlias(string alias) => store.Classes.Values.FirstOrDefault(p => p.Alias == alias)?.ID ?? -1;
    }

    public class ObjectTypeOperations
    {
        private readonly VaultStore store;
        internal ObjectTypeOperations(VaultStore store) { this.store = store; }
        public ObjType GetObjectType(int id) => store.ObjTypes.TryGetValue(id, out var t) ? t : throw new KeyNotFoundException($"Object type {id} not found.");
        public int GetObjectTypeIDByAlias(string alias) => store.ObjTypes.Values.FirstOrDefault(p => p.RealObjectType && p.Alias == alias)?.ID ?? -1;
    }

    public class ValueListOperations
    {
        private readonly VaultStore store;
        internal ValueListOperations(VaultStore store) { this.store = store; }
        public ObjType GetValueList(int id) => store.ObjTypes.TryGetValue(id, out var t) ? t : throw new KeyNotFoundException($"Value list {id} not found.");
        public int GetValueListIDByAlias(string alias) => store.ObjTypes.Values.FirstOrDefault(p => p.Alias == alias)?.ID ?? -1;
    }

    public class ValueListItemOperations
    {
        private readonly Vault vault;
        internal ValueListItemOperations(Vault vault) { this.vault = vault; }
        public ValueListItem GetValueListItemByID(int valueList, int id) =>
            vault.Store.Items.FirstOrDefault(i => i.ValueListID == valueList && i.ID == id) ?? throw new KeyNotFoundException($"Item {id} of list {valueList} not found.");

        /// <summary>Adds an item, raising 20 with it first.</summary>
        public ValueListItem AddValueListItem(int valueList, ValueListItem item)
        {
            return vault.Store.Operation(() =>
            {
                var added = new ValueListItem
                {
                    ValueListID = valueList, Name = item.Name, Alias = item.Alias,
                    ID = vault.Store.Items.Where(i => i.ValueListID == valueList).Select(i => i.ID).DefaultIfEmpty(0).Max() + 1
                };
                vault.Store.RaiseItem(added, vault);
                vault.Store.Items.Add(added);
                return added;
            });
        }
    }

    public class Workflow
    {
        public int ID { get; set; }
        public string Alias { get; set; }
    }

    public class WorkflowOperations
    {
        private readonly VaultStore store;
        internal WorkflowOperations(VaultStore store) { this.store = store; }
        public int GetWorkflowIDByAlias(string alias) => store.Workflows.FirstOrDefault(w => w.Alias == alias)?.ID ?? -1;
        public int GetWorkflowStateIDByAlias(string alias) => store.Items.FirstOrDefault(i => i.ValueListID == 8 && i.Alias == alias)?.ID ?? -1;
    }

    public class NamedValueStorageOperations
    {
        private readonly VaultStore store;
        internal NamedValueStorageOperations(VaultStore store) { this.store = store; }
        private NamedValues Stored(MFNamedValueType type, string ns)
        {
            if (!store.NamedValues.TryGetValue((type, ns), out var v)) store.NamedValues[(type, ns)] = v = new NamedValues();
            return v;
        }
        public NamedValues GetNamedValues(MFNamedValueType type, string ns) => Stored(type, ns).Clone();
        public void SetNamedValues(MFNamedValueType type, string ns, NamedValues values) { foreach (string n in values.Names) Stored(type, ns)[n] = values[n]; }
        /// <summary>Fails when the stored values differ from the old ones given.</summary>
        public void SetNamedValuesIfUnmodified(MFNamedValueType type, string ns, NamedValues values, NamedValues oldValues)
        {
            if (!Stored(type, ns).SameAs(oldValues)) throw new InvalidOperationException("Named values were modified meanwhile.");
            SetNamedValues(type, ns, values);
        }
        public void RemoveNamedValues(MFNamedValueType type, string ns, Strings names) { foreach (var n in names) Stored(type, ns).Remove(n); }
    }

    public class UserOrUserGroupIDs : ComCollection<int> { }
    public class UserOrUserGroupIDsClass : UserOrUserGroupIDs { }

    public class NotificationOperations
    {
        private readonly VaultStore store;
        internal NotificationOperations(VaultStore store) { this.store = store; }
        /// <summary>Records the e-mail in the vault's outbox; there is no mail server.</summary>
        public void SendCustomNotification(UserOrUserGroupIDs recipients, bool sendToAllUsers, Strings emailAddresses, bool combineMessages, string subject, string body)
        {
            // Only the e-mail addresses are recorded here; recipients, sendToAllUsers and
            // combineMessages are ignored, while M-Files also notifies the given users and groups.
            store.Outbox.Add(new SentMail { Receivers = emailAddresses.ToList(), Subject = subject, Body = body });
        }
    }
}
