/*
 * Holds the inputs of a period-length calculation. The start and end are limited to date, time and
 * timestamp properties. The unit is picked from four options, and Day is preselected both by the
 * editor default and by the property initializer.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Period Length": EndDate minus StartDate in Unit, plus Modifier.
	/// </summary>
	[DataContract]
	public class PeriodCountCalculationConfig
	{
		/// <summary>
		/// The picker restricts this to the same three data types as EndDate.
		/// </summary>
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeDate, MFDataType.MFDatatypeTime, MFDataType.MFDatatypeTimestamp })]
		[JsonConfEditor(Label = "Start Date", HelpText = "Date or time property where the period starts.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier StartDate { get; set; }

		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeDate, MFDataType.MFDatatypeTime, MFDataType.MFDatatypeTimestamp })]
		[JsonConfEditor(Label = "End Date", HelpText = "Date or time property where the period ends.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier EndDate { get; set; }

		/// <summary>
		/// Any other value counts days.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Unit", DefaultValue = "Day", Options = "{selectOptions:[\"Day\",\"Hour\",\"Minute\",\"Second\"]}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Unit { get; set; } = "Day";

		/// <summary>
		/// Nullable, so leaving it empty differs from 0, and null is left out of the serialized
		/// form. For example, a start on the 1st and an end on the 5th with unit Day give 4, and
		/// Modifier 1 turns that into 5.
		/// </summary>
		[JsonConfEditor(Label = "Modifier", IsRequired = false, DefaultValue = null, HelpText = "Added to the result, in the same unit. For example 1 counts both ends of a day range.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public int? Modifier { get; set; }
	}
}
