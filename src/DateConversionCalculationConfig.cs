/*
 * Holds the settings of a conversion between text and a date value. The direction is picked by the
 * ConversionType option. StringFormat and Language describe the text side. The time zone pair is
 * shown only when SetTimezone is on.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Convert Date": text to date or date to text with StringFormat and Language.
	/// </summary>
	[DataContract]
	public class DateConversionCalculationConfig
	{
		/// <summary>
		/// Stored as the chosen option's exact text, either "String to Date" or "Date to String".
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Conversion Type", Options = "{selectOptions:[\"String to Date\",\"Date to String\"]}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ConversionType { get; set; }

		/// <summary>
		/// Text and date types are both allowed, so one picker serves both conversion directions.
		/// </summary>
		[MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeDate, MFDataType.MFDatatypeTime, MFDataType.MFDatatypeTimestamp })]
		[JsonConfEditor(Label = "Value From", HelpText = "Property the value is read from.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier ValueFrom { get; set; }

		/// <summary>
		/// A .NET custom format pattern: dd.MM.yyyy gives a two-digit day, a two-digit month and a
		/// four-digit year, separated by dots.
		/// </summary>
		[JsonConfEditor(Label = "String Format", HelpText = "Date format, for example dd.MM.yyyy.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string StringFormat { get; set; }

		[JsonConfEditor(Label = "Language", IsRequired = false, HelpText = "Culture name, for example en-US. Empty: invariant culture when parsing.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Language { get; set; }

		/// <summary>
		/// Off by default. While it is off, TextTimezone is hidden in the editor.
		/// </summary>
		[JsonConfEditor(Label = "Set Time Zone", HelpText = "Read or write the text in Text Time Zone instead of UTC.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool SetTimezone { get; set; }

		[JsonConfEditor(Label = "Text Time Zone", IsRequired = false, HelpText = "Time zone ID of the text.", ShowWhen = ".parent._children{.key == 'SetTimezone' && .value == true}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string TextTimezone { get; set; }
	}
}
