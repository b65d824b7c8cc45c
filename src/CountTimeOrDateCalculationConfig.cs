/*
 * Holds the settings of a date or time calculation. Both members are serialized by data contract
 * and are left out of the output while null. Only users at vault structure level may change them
 * in the configuration editor.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Count Date Or Time": BaseDateOrTime moved by each step of DatesAndTimes in order.
	/// </summary>
	[DataContract]
	public class CountTimeOrDateCalculationConfig
	{
		/// <summary>
		/// The property picker offers only date, time and timestamp properties.
		/// </summary>
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeDate, MFDataType.MFDatatypeTime, MFDataType.MFDatatypeTimestamp })]
		[JsonConfEditor(Label = "Base Date Or Time", HelpText = "Date or time the steps start from.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier BaseDateOrTime { get; set; }

		/// <summary>
		/// The steps run in list order, so reordering the entries reorders the steps.
		/// </summary>
		[JsonConfEditor(Label = "Added Dates And Times", HelpText = "Steps applied in the listed order.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<AddDateOrTimeConfig> DatesAndTimes { get; set; }
	}
}
