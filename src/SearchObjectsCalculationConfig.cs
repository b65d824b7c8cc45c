using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Search Objects": objects of the lookup's type found by PropertyConditions.
	/// </summary>
	[DataContract]
	public class SearchObjectsCalculationConfig
	{
		[JsonConfEditor(Label = "Property Conditions", HelpText = "Search conditions built from constant, dynamic or current-object values.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<PropertyCondition> PropertyConditions { get; set; }

		[JsonConfEditor(Label = "Keep Previous Content", HelpText = "Add found objects to the existing values.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool KeepPreviousContent { get; set; }

		/// <summary>
		/// Unset counts as false.
		/// </summary>
		[JsonConfEditor(Label = "Include Deleted Objects", IsRequired = false, DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool? IncludeDeletedObjects { get; set; }

		/// <summary>
		/// Applies to each search; initialised because a rule without this section still searches.
		/// </summary>
		[JsonConfEditor(Label = "Max Number Of Results", DefaultValue = 500, HelpText = "Limit for each search.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public int MaxNumberOfResults { get; set; } = 500;
	}
}
