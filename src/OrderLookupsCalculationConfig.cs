/*
 * Configuration for ordering the lookup values of one property: alphabetical or numerical,
 * optionally reversed, sorted by placeholder text and cut to a number of leading items.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
    [DataContract]
	public class OrderLookupsCalculationConfig
	{
		[JsonConfEditor(Label = "Lookup values from", IsRequired = false, DefaultValue = null, HelpText = "Property which values are ordered.")]
		[MFPropertyDef(AllowEmpty = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier LookUpValuesFrom { get; set; }

		/// <summary>
		/// Only "Alphabetical" and "Numerical" are offered in the editor. The property is a plain
		/// string, so other values are not rejected by this class.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Order Type", Options = "{selectOptions:[\"Alphabetical\",\"Numerical\"]}", DefaultValue = "Alphabetical")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string OrderType { get; set; } = "Alphabetical";

		[JsonConfEditor(Label = "Reverse Order", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool ReverseOrder { get; set; } = false;

		/// <summary>
		/// Serialized even when empty, like AmountOfLookups, whose value 0 is always written out.
		/// </summary>
		[JsonConfEditor(Label = "Order By", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember]
		public string OrderBy { get; set; } = "";

		/// <summary>
		/// According to the help text, 0 means no limit; for example, 3 keeps only the first three
		/// ordered lookups.
		/// </summary>
		[JsonConfEditor(Label = "Number Of Lookups To Pick", IsRequired = false, DefaultValue = 0, HelpText = "How many first items should be added to list. If unlimited, use value 0.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember]
		public int AmountOfLookups { get; set; } = 0;
	}
}
