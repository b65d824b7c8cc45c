/*
 * Describes one rule as a data contract edited in the configuration editor. DataType selects the
 * calculation, and ShowWhen shows each settings section below only for its matching DataType.
 * Every member can be changed only at vault structure level. Because EmitDefaultValue is false,
 * null, false and zero members are left out of the serialized JSON. Properties holds further rules
 * of this same type, so Grouping Level rules can nest to any depth.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// One calculation rule. DataType picks the calculation and the settings section it reads;
	/// Name is regenerated when the configuration is saved.
	/// </summary>
	[JsonConfEditor(NameMember = "Name")]
	[DataContract]
	public class AutomaticValueProperty
	{
		/// <summary>
		/// Hidden in the editor, so administrators never type it; NameMember on the class makes the
		/// editor label the rule with it.
		/// </summary>
		[JsonConfEditor(Hidden = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		[JsonConfEditor(Label = "Description", HelpText = "Added to the rule's name.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Description { get; set; }

		/// <summary>
		/// The sixteen options map onto the sections below through ShowWhen. Calculate Expression
		/// uses only Expression; Values From MSLU uses Expression and its own section; Remove
		/// Property has no section of its own. The value is a free string and must equal an option
		/// exactly for that option's section to appear.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Calculation Type", Options = "{selectOptions:[\"Calculate Expression\",\"Period Length\",\"Count Date Or Time\",\"Filter Lookup Values\",\"Order Lookup Values\",\"Pick Substring\",\"Search Objects\",\"Remove Property\",\"Values From MSLU\",\"Set Static Values\",\"Send Email\",\"Grouping Level\",\"Create Object\",\"Convert Date\",\"History\",\"File Operation\"]}", HelpText = "Kind of calculation.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string DataType { get; set; }

		/// <summary>
		/// Optional for some calculations (Send Email, Create Object), so it may be left empty.
		/// </summary>
		[MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(Label = "Property for Value", IsRequired = false, DefaultValue = null, HelpText = "Property the result is written to.", HideWhen = ".parent._children{.key == 'DataType' && (.value == 'Grouping Level' || .value == 'Pick Substring' || .value == 'History' || .value == 'File Operation')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier SetValueTo { get; set; }

		/// <summary>
		/// A list, so one rule can carry several conditions, each choosing its own kind through
		/// ConditionType.
		/// </summary>
		[JsonConfEditor(Label = "Conditions", HelpText = "The rule runs only when all conditions hold.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> Condition { get; set; }

		/// <summary>
		/// An empty expression clears the property.
		/// </summary>
		[JsonConfEditor(Label = "Expression", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Value or arithmetic expression with placeholders. Empty clears the property.", ShowWhen = ".parent._children{.key == 'DataType' && (.value == 'Calculate Expression' || .value == 'Values From MSLU')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Expression { get; set; }

		/// <summary>
		/// Shown only for Calculate Expression, Values From MSLU and Create Object. For any other
		/// calculation it stays hidden in the editor, but it is still serialized when true.
		/// </summary>
		[JsonConfEditor(Label = "Keep Previous Content", HelpText = "Keep old values of multi-line text and multi-select lookup properties.", DefaultValue = false, ShowWhen = ".parent._children{.key == 'DataType' && (.value == 'Calculate Expression' || .value == 'Values From MSLU' || .value == 'Create Object')}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool KeepPreviousContent { get; set; }

		/// <summary>
		/// Appears only while KeepPreviousContent is true, so it takes effect only together with
		/// that flag.
		/// </summary>
		[JsonConfEditor(Label = "Add New Values To Beginning", HelpText = "New text goes before the old text (multi-line text only).", DefaultValue = false, ShowWhen = ".parent._children{.key == 'KeepPreviousContent' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool AddNewValuesToBeginning { get; set; }

		/// <summary>
		/// Each section from here on is its own configuration object. Each is visible only when
		/// DataType holds the option named in its ShowWhen.
		/// </summary>
		[JsonConfEditor(Label = "Period Length", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Period Length'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public PeriodCountCalculationConfig PeriodLength { get; set; }

		[JsonConfEditor(Label = "Count Date Or Time", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Count Date Or Time'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public CountTimeOrDateCalculationConfig CountDate { get; set; }

		[JsonConfEditor(Label = "Filter Lookup Values", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Filter Lookup Values'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public FilterLookupsCalculationConfig FilteringRules { get; set; }

		[JsonConfEditor(Label = "Order Lookup Values", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Order Lookup Values'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public OrderLookupsCalculationConfig LookupOrdering { get; set; }

		[JsonConfEditor(Label = "Pick Substring", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Pick Substring'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public PickSubStringsCalculationConfig PickSubstring { get; set; }

		[JsonConfEditor(Label = "Search Objects", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Search Objects'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public SearchObjectsCalculationConfig SearchObjects { get; set; }

		/// <summary>
		/// Values From MSLU is the only type that shows its own section, Expression and Keep
		/// Previous Content together.
		/// </summary>
		[JsonConfEditor(Label = "Values From MSLU", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Values From MSLU'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public ValuesFromMSLUCalculationConfig ValuesFromMSLU { get; set; }

		[JsonConfEditor(Label = "Set Static Values", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Set Static Values'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public StaticLookupValueCalculationConfig StaticLookupValue { get; set; }

		[JsonConfEditor(Label = "Send Email", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Send Email'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public SendEmailCalculationConfig Email { get; set; }

		/// <summary>
		/// Shown together with Properties for a Grouping Level; SetValueTo is hidden for this type.
		/// </summary>
		[JsonConfEditor(Label = "Group Name", HelpText = "Name of this grouping level.", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Grouping Level'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string GroupName { get; set; }

		/// <summary>
		/// The nested rules of a grouping level.
		/// </summary>
		[JsonConfEditor(Label = "Calculation Rules", HelpText = "Rules run in order when the conditions of this level hold.", ChildName = "Rule", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Grouping Level'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<AutomaticValueProperty> Properties { get; set; }

		/// <summary>
		/// Keep Previous Content is also offered for Create Object, per its ShowWhen above.
		/// </summary>
		[JsonConfEditor(Label = "Create Object", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Create Object'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public CreateObjectsCalculationConfig CreateObject { get; set; }

		[JsonConfEditor(Label = "Convert Date", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Convert Date'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public DateConversionCalculationConfig DateConversion { get; set; }

		/// <summary>
		/// History and File Operation are two of the four types that hide SetValueTo; Grouping
		/// Level and Pick Substring are the others.
		/// </summary>
		[JsonConfEditor(Label = "History", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'History'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public HistoryConfiguration History { get; set; }

		[JsonConfEditor(Label = "File Operation", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'File Operation'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public FileOperationConfig FileOperation { get; set; }
	}
}
