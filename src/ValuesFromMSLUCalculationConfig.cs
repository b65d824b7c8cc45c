/*
 * Names the lookup property whose listed objects the rule's expression runs on, and the conditions
 * each listed object must meet.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Values From MSLU": the rule's Expression evaluated on each listed object that
	/// passes ConditionsForListedObject.
	/// </summary>
	[DataContract]
	public class ValuesFromMSLUCalculationConfig
	{
		/// <summary>
		/// The picker offers both lookup and multi-select lookup properties, so a single lookup
		/// works too.
		/// </summary>
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
		[JsonConfEditor(Label = "Multiselect Lookup", HelpText = "Property listing the objects the expression is evaluated on.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier MultiselectLookup { get; set; }

		[JsonConfEditor(Label = "Conditions For Listed Object", HelpText = "The saved object is the main object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> ConditionsForListedObject { get; set; }
	}
}
