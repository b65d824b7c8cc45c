using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Set Static Values": a fixed value for the rule's target property.
	/// </summary>
	[DataContract]
	public class StaticLookupValueCalculationConfig
	{
		/// <summary>
		/// The setter's value types follow the rule's SetValueTo.
		/// </summary>
		[ValueSetter(DefaultValue = null, IsRequired = false, AllowedModes = new TypedValueSettingMode[] { TypedValueSettingMode.Simple, TypedValueSettingMode.MultiLine }, PropertyDefReferencePath = ".parent.parent._children{.key == 'SetValueTo' }")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public TypedValueSetter Value { get; set; }

		[JsonConfEditor(Label = "Keep Previous Content", HelpText = "Lookups are added and multi-line text appended to the old value instead of replacing it.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool KeepPreviousContent { get; set; }
	}
}
