// Stand-in for the M-Files server API (MFilesAPI): metadata structure, object versions, files and
// search conditions as the callers use them. Not the real API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
    public class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public MFDataType DataType { get; set; }
        public int ValueList { get; set; }
        public bool BasedOnValueList => DataType == MFDataType.MFDatatypeLookup || DataType == MFDataType.MFDatatypeMultiSelectLookup;
        public bool Predefined { get; set; }
        public MFAutomaticValueType AutomaticValueType { get; set; }
        internal string GUID { get; set; }
    }

    public class ObjType
    {
        public int ID { get; set; }
        public string NameSingular { get; set; }
        public string NamePlural { get; set; }
        public string Alias { get; set; }
        public bool RealObjectType { get; set; }
    }

    public class AssociatedPropertyDef
    {
        public int PropertyDef { get; set; }
        public bool Required { get; set; }
    }
    public class AssociatedPropertyDefs : ComCollection<AssociatedPropertyDef> { }

    public class ObjectClass
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int ObjectType { get; set; }
        public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
    }
    public class ObjectClasses : ComCollection<ObjectClass> { }

    public class ValueListItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ValueListID { get; set; }
        public string Alias { get; set; }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public string FileGUID { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
        /// <summary>
        /// Carries only the ID here, while the library's FileVer also holds the file version.
        /// </summary>
        public FileVer FileVer => new FileVer { ID = ID };
        internal byte[] Content { get; set; }
        internal ObjectFile Clone() => (ObjectFile)MemberwiseClone();
        public Stream OpenRead(Vault vault) => new MemoryStream(Content ?? new byte[0], false);
    }
    public class ObjectFiles : ComCollection<ObjectFile>
    {
        public ObjectFiles() { }
        internal ObjectFiles(IEnumerable<ObjectFile> files) { items.AddRange(files); }
    }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Always the internal ID here, whereas in M-Files the display ID can differ from it, as
        /// for objects from external repositories.
        /// </summary>
        public string DisplayID => ObjVer.ID.ToString();
        public ObjectFiles Files { get; set; } = new ObjectFiles();
        public int FilesCount => Files.Count;
        public bool SingleFile { get; set; }
        public bool ObjectCheckedOut { get; set; }
        public bool Deleted { get; set; }
        public DateTime LastModifiedUtc { get; set; }
    }

    public class SessionInfo
    {
        public string VaultGUID { get; set; }
        public int UserID { get; set; }
        public string AccountName { get; set; }
    }

    public class Expression
    {
        public MFExpressionType Type { get; private set; }
        public int DataPropertyValuePropertyDef { get; private set; }
        public MFStatusType DataStatusValueType { get; private set; }
        /// <summary>
        /// Only the property ID is kept here. The library also applies the parent-child behavior
        /// and the data function, which this stub ignores.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, object dataFunctionCall)
        {
            Type = MFExpressionType.MFExpressionTypePropertyValue;
            DataPropertyValuePropertyDef = propertyDef;
        }
        public void SetStatusValueExpression(MFStatusType statusType, object dataFunctionCall)
        {
            Type = MFExpressionType.MFExpressionTypeStatusValue;
            DataStatusValueType = statusType;
        }
    }

    public class SearchCondition
    {
        public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
        public Expression Expression { get; set; } = new Expression();
        public TypedValue TypedValue { get; set; } = new TypedValue();
    }

    public class SearchConditions : ComCollection<SearchCondition>
    {
        public void AppendFromExpressionEx(SearchConditions conditions) { foreach (var c in conditions) items.Add(c); }
    }
    public class SearchConditionsClass : SearchConditions { }

    public class ObjectCopyOptions
    {
        public bool CheckInObject { get; set; }
        public bool SetSingleFileDocumentIfAppropriate { get; set; }
    }
}
