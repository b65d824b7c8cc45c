/*
 * Describes one condition as a data contract. ConditionType selects the kind, and ShowWhen shows
 * in the editor only the members that kind reads. Basic Conditions and Conditions for Previous
 * Object Version share BasicConditions and ReverseConditions. Changed Propertyvalues and File
 * Modified share ValueChanged, and Comparing to Main Object uses the two expanded values with
 * ComparingOptions. All members can be changed only at vault structure level, and default values
 * are left out of the serialized JSON.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// One condition of a rule. ConditionType picks which of the other members are used; Name is
	/// regenerated from them when the configuration is saved.
	/// </summary>
	[JsonConfEditor(NameMember = "Name")]
	[DataContract]
	public class ConditionsConfig
	{
		/// <summary>
		/// Hidden in the editor; NameMember on the class makes the condition list label entries
		/// with it.
		/// </summary>
		[JsonConfEditor(Hidden = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		/// <summary>
		/// Seven kinds; the string must equal one of the options for that option's members to be
		/// shown.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Condition Type", Options = "{selectOptions:[\"Basic Conditions\",\"Changed Propertyvalues\",\"Conditions for Previous Object Version\",\"Comparing to Main Object\",\"Advanced Conditions\",\"Match with RegExp\",\"File Modified\"]}", HelpText = "Kind of condition.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ConditionType { get; set; }

		/// <summary>
		/// Search conditions in the editor's JSON form, shared by the two kinds that search current
		/// or previous versions.
		/// </summary>
		[JsonConfEditor(Label = "Conditions", IsRequired = false, DefaultValue = null, HelpText = "Search conditions the object (or its previous version) must match.", ShowWhen = ".parent._children{.key == 'ConditionType' && (.value == 'Basic Conditions' || .value == 'Conditions for Previous Object Version')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public SearchConditionsJA BasicConditions { get; set; }

		/// <summary>
		/// False is the default and is omitted from the saved JSON, so a missing value reads back
		/// as not reversed.
		/// </summary>
		[JsonConfEditor(Label = "Reverse Conditions", HelpText = "Fulfilled when the conditions do not match.", DefaultValue = false, ShowWhen = ".parent._children{.key == 'ConditionType' && (.value == 'Basic Conditions' || .value == 'Conditions for Previous Object Version')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool ReverseConditions { get; set; }

		/// <summary>
		/// A list, so several properties can be checked in one condition.
		/// </summary>
		[MFPropertyDef]
		[JsonConfEditor(Label = "Property Values", HelpText = "Properties whose change is checked.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Changed Propertyvalues'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<MFIdentifier> PropertyValues { get; set; }

		/// <summary>
		/// Anything but "Propertyvalue Not Changed" is read as changed.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Value Changed", DefaultValue = "Propertyvalue Changed", Options = "{selectOptions:[\"Propertyvalue Changed\",\"Propertyvalue Not Changed\"]}", ShowWhen = ".parent._children{.key == 'ConditionType' && (.value == 'Changed Propertyvalues' || .value == 'File Modified')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ValueChanged { get; set; } = "Propertyvalue Changed";

		/// <summary>
		/// Placeholder text expanded against the related object; the default is empty text.
		/// </summary>
		[JsonConfEditor(Label = "From Related Object", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Value expanded from the related object.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string FromRelatedObject { get; set; }

		/// <summary>
		/// Put between the two expanded values and evaluated as an expression.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Comparing Options", Options = "{selectOptions:[\"=\",\"<>\",\">\",\"<\",\">=\",\"<=\"]}", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ComparingOptions { get; set; }

		/// <summary>
		/// Expanded against the main object; the default is empty text, like its counterpart.
		/// </summary>
		[JsonConfEditor(Label = "From Main Object", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Value expanded from the main object.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string FromMainObject { get; set; }

		/// <summary>
		/// A boolean expression over placeholders; the help text's example holds when the Amount
		/// property exceeds 100.
		/// </summary>
		[JsonConfEditor(Label = "Advanced Conditions", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Boolean expression, for example %PROPERTY_{PD.Amount}% > 100.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Advanced Conditions'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string AdvancedConditions { get; set; }

		/// <summary>
		/// Entered with the placeholder editor, as RegExp is, so either one can draw on the
		/// object's values.
		/// </summary>
		[JsonConfEditor(Label = "Value", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Text matched with the regular expression.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Value { get; set; }

		/// <summary>
		/// Written in .NET regular expression syntax, the form its help text names.
		/// </summary>
		[JsonConfEditor(Label = "RegExp", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "C# style regular expression.", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string RegExp { get; set; }

		/// <summary>
		/// Anything but "Do not Match with RegExp" requires a match.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Match", DefaultValue = "Match with RegExp", Options = "{selectOptions:[\"Match with RegExp\",\"Do not Match with RegExp\"]}", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string MatchRegExp { get; set; } = "Match with RegExp";

		/// <summary>
		/// Paired with ValueChanged, which File Modified also shows, so a condition can require
		/// that files were, or were not, changed in the chosen way.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "File Change Type", Options = "{selectOptions:[\"Files Edited\",\"File Added\",\"File Removed\",\"Existing File Edited\",\"File Renamed\"]}", ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'File Modified'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string FileChangeType { get; set; }
	}
}
