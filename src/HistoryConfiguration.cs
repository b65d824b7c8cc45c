/*
 * Configuration for copying values from earlier versions of an object. Source versions are chosen
 * by ConditionsForSourceVersion. Values then move through PropertyMappings from source property
 * text to target property, with an optional reference to the source version and optional file
 * replacement. Editor visibility rules tie ReplaceFiles to single-version copying and ErrorText to
 * ThrowException.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	[DataContract]
	public class HistoryConfiguration
	{
		
		[JsonConfEditor(Label = "Copy from all matching versions", HelpText = "", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool CopyFromAllMatchingVersions { get; set; } = false;

		/// <summary>
		/// Limited to lookup, multi-select lookup and multi-line text properties. According to the
		/// help text, multi-line text should be used when copying from all matching versions.
		/// </summary>
		[MFPropertyDef(AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup, MFDataType.MFDatatypeMultiLineText})]
		[JsonConfEditor(Label = "Source version references", IsRequired = false, HelpText = "References to source versions will be added to this property. Should be a multi-line text property if the \"Copy from all matching version\" option is used. Optional.", DefaultValue = null)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier SourceVersionReference { get; set; } = null;

		/// <summary>
		/// Shown only while CopyFromAllMatchingVersions is false or unset, because replacing files
		/// is supported only for a single source version.
		/// </summary>
		[JsonConfEditor(ShowWhen = ".parent._children{.key == 'CopyFromAllMatchingVersions' && (!.value || .value == false) }", Label = "Replace files with source version files", HelpText = "Replaces all files of this object version with the files from the selected earlier version of the object. Supported only if \"Copy from all matching versions\" option is not used.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool ReplaceFiles { get; set; } = false;

		[JsonConfEditor(Label = "Conditions for source version(s)", HelpText = "Conditions for source version(s).")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> ConditionsForSourceVersion { get; set; } = new List<ConditionsConfig>();
		
		/// <summary>
		/// Unlike its neighbours, this DataMember has no EmitDefaultValue = false, so a false value
		/// is still written out rather than dropped as the bool default, even though the
		/// initializer here is true.
		/// </summary>
		[JsonConfEditor(Label = "Show error if matching version is not found", HelpText = "", DefaultValue = true)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember]
		public bool ThrowException { get; set; } = true;
		
		/// <summary>
		/// Shown only while ThrowException is true or unset.
		/// </summary>
		[JsonConfEditor(ShowWhen = ".parent._children{.key == 'ThrowException' && (!.value || .value == true) }", Label = "Error text shown if matching version is not found", HelpText = "", DefaultValue = "Matching previous version was not found.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ErrorText { get; set; } = "Matching previous version was not found.";

		/// <summary>
		/// Both lists start empty rather than null.
		/// </summary>
		[JsonConfEditor(Label = "Source / target property mappings", HelpText = "Source / target property pairs.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<PropertyMapping> PropertyMappings { get; set; } = new List<PropertyMapping>();
	}

	/// <summary>
	/// The editor names each mapping after its target property.
	/// </summary>
	[JsonConfEditor(NameMember = "TargetProperty")]
	[DataContract]
	public class PropertyMapping
	{
		/// <summary>
		/// The source is placeholder text, not a property definition reference, so the value copied
		/// is whatever the text resolves to.
		/// </summary>
		[JsonConfEditor(DefaultValue = "", Label = "Source version property", HelpText = "Values are copied from this property.", TypeEditor = "placeholderText")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string SourceProperty { get; set; }

		[MFPropertyDef]
		[JsonConfEditor(Label = "Target property", HelpText = "Values are copied to this property.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier TargetProperty { get; set; }
	}
}
