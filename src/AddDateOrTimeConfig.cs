using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// One step of "Count Date Or Time": an amount (fixed or from an integer property) added,
	/// subtracted or set in Unit.
	/// </summary>
	[DataContract]
	public class AddDateOrTimeConfig
	{
		/// <summary>
		/// "From Metadata" reads the amount from Property; otherwise FixedValue is used.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Data Type", Options = "{selectOptions:[\"Fixed Value\",\"From Metadata\"]}", HelpText = "Where the amount comes from.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string DataType { get; set; }

		[JsonConfEditor(Label = "Fixed Value", DefaultValue = 0, HideWhen = ".parent._children{.key == 'DataType' && .value == 'From Metadata'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public int FixedValue { get; set; }

		[MFPropertyDef(AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeInteger })]
		[JsonConfEditor(Label = "Property", IsRequired = false, DefaultValue = null, HelpText = "Integer property holding the amount.", ShowWhen = ".parent._children{.key == 'DataType' && .value == 'From Metadata'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier Property { get; set; }

		/// <summary>
		/// Anything but "Decrease" or "Set" adds the amount.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Increase / Decrease", DefaultValue = "Increase", Options = "{selectOptions:[\"Increase\",\"Decrease\",\"Set\"]}", HelpText = "Set replaces that part of the date with the amount.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string IncreaseDecrease { get; set; } = "Increase";

		[JsonConfEditor(TypeEditor = "options", Label = "Unit", Options = "{selectOptions:[\"Year\",\"Month\",\"Day\",\"Business Days\",\"Hour\",\"Minute\",\"Second\"]}", HelpText = "Business Days skip Saturdays and Sundays.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Unit { get; set; }
	}
}
