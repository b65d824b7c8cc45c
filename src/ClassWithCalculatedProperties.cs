using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// A calculation group: rules, error cases and related-object updates for objects of Class, or
	/// for objects matching GroupConditions when CustomGroup is set. Name is regenerated when the
	/// configuration is saved.
	/// </summary>
	[JsonConfEditor(NameMember = "Name")]
	[DataContract]
	public class ClassWithCalculatedProperties
	{
		[JsonConfEditor(Hidden = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		[JsonConfEditor(Label = "Description", HelpText = "Added to the group's name.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Description { get; set; }

		[JsonConfEditor(Label = "Custom Group", HelpText = "If yes, the group applies to objects matching Group Conditions instead of one class.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool CustomGroup { get; set; }

		/// <summary>
		/// Required only when CustomGroup is false.
		/// </summary>
		[MFClass(AllowEmpty = true)]
		[JsonConfEditor(Label = "Class", IsRequired = false, HelpText = "Class whose objects the group applies to.", HideWhen = ".parent._children{.key == 'CustomGroup' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier Class { get; set; }

		/// <summary>
		/// Empty means the custom group applies to every object.
		/// </summary>
		[JsonConfEditor(Label = "Group Conditions", IsRequired = false, DefaultValue = null, HelpText = "Objects matching these conditions belong to the group. If empty, every object does.", ShowWhen = ".parent._children{.key == 'CustomGroup' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public SearchConditionsJA GroupConditions { get; set; }

		/// <summary>
		/// "BeforeCheckInChanges" groups run when an object is created and on later check-ins;
		/// "BeforeCheckInChangesFinalize" groups on every check-in.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Event Handler", DefaultValue = "BeforeCheckInChangesFinalize", Options = "{selectOptions:[\"BeforeCheckInChanges\",\"BeforeCheckInChangesFinalize\"]}", HelpText = "Event on which the rules of this group are calculated.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string EventHandlerForPropertyCalculation { get; set; } = "BeforeCheckInChangesFinalize";

		[JsonConfEditor(Label = "Calculation Rules", HelpText = "Rules run in the listed order.", ChildName = "Rule")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<AutomaticValueProperty> Properties { get; set; }

		[JsonConfEditor(Label = "General Error Message", HelpText = "Shown before the messages of the matching error cases.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string GeneralErrorMessage { get; set; }

		/// <summary>
		/// Starts empty: it is read without a null check on every check-out, delete and destroy.
		/// </summary>
		[JsonConfEditor(Label = "Error Cases", HelpText = "Cases that block operations.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ErrorCases> ErrorCases { get; set; } = new List<ErrorCases>();

		[JsonConfEditor(Label = "Update Related Objects", HelpText = "Related objects updated when an object of this group is saved.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<RelatedObjectsToUpdate> ObjectsToUpdate { get; set; }
	}
}
