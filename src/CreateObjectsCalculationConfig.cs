/*
 * Holds the options of an object-creating calculation. They are edited in the configuration editor
 * and are also serialized with Newtonsoft JSON into CreateObjectTaskDirective. The flags
 * CreateAsCopy, CreateOnlyIfDoesNotExist and SeparateObjectForEachValueCombination decide which of
 * the later fields the editor shows. Every member has EmitDefaultValue false, so false flags and
 * null strings or lists are left out of the serialized form and come back as their defaults.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Create Object": a new object of ObjectType, or a copy of SourceObject, with the
	/// configured values. Also travels as JSON in CreateObjectTaskDirective.
	/// </summary>
	[DataContract]
	public class CreateObjectsCalculationConfig
	{
		/// <summary>
		/// When true, the editor hides ObjectType and shows SourceObject, PropertiesToBeRemoved and
		/// AppendTextToFileNames. When false, it does the reverse.
		/// </summary>
		[JsonConfEditor(Label = "Create As Copy", HelpText = "Copy the source object instead of creating an empty one.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool CreateAsCopy { get; set; }

		/// <summary>
		/// Not used for copies, which keep their source's type.
		/// </summary>
		[MFObjType(AllowEmpty = true)]
		[JsonConfEditor(Label = "Object Type", IsRequired = false, HelpText = "Type of the new object.", HideWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier ObjectType { get; set; }

		/// <summary>
		/// A GUID of one object, or a placeholder that gives the source objects.
		/// </summary>
		[JsonConfEditor(Label = "Source Object", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "GUID of the object to copy, or a placeholder pointing to objects.", ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string SourceObject { get; set; }

		/// <summary>
		/// No Datatypes filter is given, so a property of any data type can be picked.
		/// </summary>
		[MFPropertyDef]
		[JsonConfEditor(Label = "Properties To Be Removed", HelpText = "Removed from the copy.", ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<MFIdentifier> PropertiesToBeRemoved { get; set; }

		/// <summary>
		/// Edited as placeholder text, like SourceObject. The editor starts it as an empty string.
		/// </summary>
		[JsonConfEditor(Label = "Append Text To File Names", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Added to the file titles of a multi-file copy.", ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string AppendTextToFileNames { get; set; }

		/// <summary>
		/// The duplicate conditions below are shown in the editor only while this is true.
		/// </summary>
		[JsonConfEditor(Label = "Create Only If Does Not Exist", HelpText = "No object is created when one matching the duplicate conditions exists.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool CreateOnlyIfDoesNotExist { get; set; }

		/// <summary>
		/// Also written to the new object, so a later run finds it as a duplicate.
		/// </summary>
		[JsonConfEditor(Label = "Conditions For Duplicate Detection", HelpText = "Values searched for, and set on the new object.", ShowWhen = ".parent._children{.key == 'CreateOnlyIfDoesNotExist' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<PropertyCondition> ConditionsForDuplicateDetection { get; set; }

		/// <summary>
		/// When true, the editor shows ValueCombinationsForSeparateObjects.
		/// </summary>
		[JsonConfEditor(Label = "Separate Object For Each Value Combination", HelpText = "One object for each combination of the listed lookup values.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool SeparateObjectForEachValueCombination { get; set; }

		/// <summary>
		/// Shown only while SeparateObjectForEachValueCombination is true. Its help text is empty.
		/// </summary>
		[JsonConfEditor(Label = "Value Combinations For Separate Objects", HelpText = "", ShowWhen = ".parent._children{.key == 'SeparateObjectForEachValueCombination' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ValueCombination> ValueCombinationsForSeparateObjects { get; set; }

		/// <summary>
		/// It has no ShowWhen or HideWhen, so it is shown both for new objects and for copies.
		/// </summary>
		[JsonConfEditor(Label = "Other Property Values", HelpText = "Further values of the new object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<PropertyCondition> OtherPropertyValues { get; set; }

		/// <summary>
		/// When true, these settings travel as JSON in CreateObjectTaskDirective, so only members
		/// marked DataMember reach the background task.
		/// </summary>
		[JsonConfEditor(Label = "Create In Background", HelpText = "Create the objects in a background task. New objects are then not written to Property for Value.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool CreateInBackground { get; set; }
	}
}
