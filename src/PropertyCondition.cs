/*
 * One search condition: a property plus the value to match. ValueType selects the source of that
 * value: Dynamic placeholder text in Value, a Constant TypedValueSetter in StaticValue, or
 * PointToCurrentObject. Editor ShowWhen and HideWhen rules display only the field that fits the
 * chosen type. A Dynamic value can be split by Delimiter into several alternative search values;
 * DelimiterRequirement makes the delimiter required when splitting is on.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Validation;
using MFilesAPI;
using PropertyCalculator.Common;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	[JsonConfEditor(NameMember = "SetValueTo")]
	[DataContract]
	public class PropertyCondition
	{
		[MFPropertyDef(Required =true)]
		[JsonConfEditor(Label = "Property for value", HelpText = "Property which is used as a search condition.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier SetValueTo { get; set; }

		/// <summary>
		/// Hidden unless ValueType is "Dynamic".
		/// </summary>
		[JsonConfEditor(HideWhen = ".parent._children{.key == 'ValueType' && .value != 'Dynamic'}", Label = "Value", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Value { get; set; }

		/// <summary>
		/// Its PropertyDefReferencePath points at SetValueTo, so the value editor follows that
		/// property; it is shown only when ValueType is "Constant" and allows only Simple and
		/// MultiLine modes.
		/// </summary>
		[ValueSetter(DefaultValue = null, IsRequired = false, AllowedModes = new TypedValueSettingMode[] { TypedValueSettingMode.Simple, TypedValueSettingMode.MultiLine }, PropertyDefReferencePath = ".parent._children{.key == 'SetValueTo' }", Hidden = true, ShowWhen = ".parent._children{.key == 'ValueType' && .value == 'Constant'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public TypedValueSetter StaticValue { get; set; }

		[JsonConfEditor(TypeEditor = "options", Label = "Value Type", DefaultValue = "Dynamic", Options = "{selectOptions:[\"Constant\",\"Dynamic\",\"PointToCurrentObject\"]}", HelpText = "Here you can choose, which kind of value should be added to selected property. With Dynamic, you can use values of current object. With static value, you can set fixed value. With PointToCurrentObject the property should have lookup pointing to current object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ValueType { get; set; } = "Dynamic";

		/// <summary>
		/// Shown only for a Dynamic or unset ValueType, and only when the ancestor calculation's
		/// DataType is "Search Objects".
		/// </summary>
		[JsonConfEditor(HelpText = "With this, you can split the value field into multiple values. Search result contains objects that have one of the resulted values.\n\nSupported with \"Property for value\" with data types of Text, Text (multi-line), Number (integer), Number (real).", Label = "Split into multiple values", ShowWhen = ".parent._children{.key == 'ValueType' && (!.value || .value == 'Dynamic')}.parent.parent.parent.parent._children{.key == 'DataType' && .value == 'Search Objects'}", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember]
		public bool SplitIntoMultipleValues { get; set; } = false;

		/// <summary>
		/// All three must hold. For example, ValueType "Dynamic", split on and Delimiter "," gives
		/// true; the same with Delimiter "" or ValueType "Constant" gives false.
		/// </summary>
		public bool ShouldBeSplitIntoMultipleValues()
		{
			return ValueType == "Dynamic" && SplitIntoMultipleValues && !string.IsNullOrEmpty(Delimiter);
		}

		[RequireWhen(typeof(DelimiterRequirement))]
		[JsonConfEditor(HelpText = @"Delimiter used to split Value field into multiple search values. For example, value ""email1@example.com,email2@exmaple.com"" split with delimeter "","" would find objects that have either value ""email1@example.com"" or ""email2@example.com"" in the ""Property for value"" property.", Label = "Delimiter",  ShowWhen = ".parent._children{.key == 'SplitIntoMultipleValues' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember]
		public string Delimiter { get; set; } = "";

		/// <summary>
		/// IsRequired checks only SplitIntoMultipleValues. The editor's JsPath also requires
		/// ValueType "Dynamic". A conf that is not a PropertyCondition yields false.
		/// </summary>
		private class DelimiterRequirement : IConditionalRequirement
		{
			public string Description => "the Split into multiple values option is used";
			public string JsPath => ".parent._children{.key == 'ValueType' && .value == 'Dynamic'}.parent._children{.key == 'SplitIntoMultipleValues' && .value == true}";

			public bool IsRequired(object conf)
			{
				return (conf as PropertyCondition)?.SplitIntoMultipleValues ?? false;
			}
		}
    }
}
