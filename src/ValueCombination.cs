/*
 * Pairs a source property, whose lookups are read, with the property on a new object that receives
 * them.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Each pair is labelled in the editor by its target property.
	/// </summary>
	[JsonConfEditor(NameMember = "PropertyValueTo")]
	[DataContract]
	public class ValueCombination
	{
		/// <summary>
		/// Both properties are required in the editor.
		/// </summary>
		[MFPropertyDef(Required = true)]
		[JsonConfEditor(Label = "PropertyValues From", HelpText = "From which property the lookups are read.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier PropertyValuesFrom { get; set; }

		[MFPropertyDef(Required = true)]
		[JsonConfEditor(Label = "Set Propertyvalue To", HelpText = "To which property the lookup is set for new object.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier PropertyValueTo { get; set; }
	}
}
