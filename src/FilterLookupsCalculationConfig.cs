/*
 * Holds the settings of a lookup filter: an optional source property and the conditions each
 * looked-up object must pass. Only users at vault structure level may change them.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Filter Lookup Values": the objects of LookUpValuesFrom (or of the target itself)
	/// that pass Condition.
	/// </summary>
	[DataContract]
	public class FilterLookupsCalculationConfig
	{
		/// <summary>
		/// Only lookup and multi-select lookup properties can be picked. Null is the editor default
		/// and stands for the target's own values.
		/// </summary>
		[MFPropertyDef(AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
		[JsonConfEditor(Label = "Lookup values from", IsRequired = false, DefaultValue = null, HelpText = "Property whose objects are filtered. If empty, the target property's own values are.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier LookUpValuesFrom { get; set; }

		/// <summary>
		/// Each entry is a ConditionsConfig, the same type ErrorCases uses for its conditions.
		/// </summary>
		[JsonConfEditor(Label = "Conditions", HelpText = "Conditions for each listed object. The saved object is the main object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> Condition { get; set; }
	}
}
