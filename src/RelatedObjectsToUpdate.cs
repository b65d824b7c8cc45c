/*
 * Configures which objects related to a saved object get updated. RelatedObjectsToUpdate combines
 * conditions on the saved object with a RelatedObject. The RelatedObject picks the link direction,
 * the linking lookup property, an optional object type and class, and conditions on each related
 * object. Both classes are data contracts for the VAF configuration editor, and every member is
 * limited to the VaultStructure user level.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Objects related to the saved one that are queued (or updated at once) when it is saved.
	/// Name is regenerated from the related-object settings when the configuration is saved.
	/// </summary>
	[JsonConfEditor(NameMember = "Name")]
	[DataContract]
	public class RelatedObjectsToUpdate
	{
		/// <summary>
		/// Hidden in the editor but still serialized, because NameMember on the class makes it the
		/// label of each list entry.
		/// </summary>
		[JsonConfEditor(Hidden = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		[JsonConfEditor(Label = "Conditions", HelpText = "Conditions for the saved object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> Condition { get; set; }

		[JsonConfEditor(Label = "Related Object", HelpText = "Which objects are updated.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public RelatedObject RelatedObject { get; set; }

		/// <summary>
		/// With EmitDefaultValue off, false is not written out and reads back as false.
		/// </summary>
		[JsonConfEditor(Label = "Update Immediately", HelpText = "If yes, related objects are updated in a background task right away instead of waiting in the update queue.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool UpdateImmediately { get; set; }
	}

	/// <summary>
	/// How the related objects are found: "Direct" follows the reference property of the saved
	/// object; any other value searches objects of ObjType and Class that refer to it.
	/// </summary>
	[DataContract]
	public class RelatedObject
	{
		/// <summary>
		/// The initializer repeats the editor default, so an instance created in code is Indirect
		/// rather than null.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Reference Type", DefaultValue = "Indirect", Options = "{selectOptions:[\"Direct\",\"Indirect\"]}", HelpText = "Direct: objects the saved object refers to. Indirect: objects referring to the saved object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ReferenceType { get; set; } = "Indirect";

		[MFPropertyDef]
		[JsonConfEditor(Label = "Reference Property", HelpText = "Lookup property that links the objects.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier ReferenceProperty { get; set; }

		/// <summary>
		/// AllowEmpty lets both this member and Class stay unset in the editor.
		/// </summary>
		[MFObjType(AllowEmpty = true)]
		[JsonConfEditor(Label = "Object Type", IsRequired = false, HelpText = "")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier ObjType { get; set; }

		[MFClass(AllowEmpty = true)]
		[JsonConfEditor(Label = "Class", IsRequired = false, HelpText = "")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier Class { get; set; }

		/// <summary>
		/// Shown only while ReferenceType is Direct, by the same exact-text comparison as its
		/// option list.
		/// </summary>
		[JsonConfEditor(Label = "Update Removed Lookups", HelpText = "Also update objects removed from the lookup since the previous version.", DefaultValue = false, ShowWhen = ".parent._children{.key == 'ReferenceType' && .value == 'Direct'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool UpdateDeletedLookups { get; set; }

		/// <summary>
		/// This list is separate from the outer Condition list: it is checked on each related
		/// object, while the outer list is checked on the saved object.
		/// </summary>
		[JsonConfEditor(Label = "Conditions", HelpText = "Conditions for the related object. The saved object is the main object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> Condition { get; set; }
	}
}
