/*
 * Describes one piece to pick from a text: the property it goes to, whether the text before a
 * regular-expression match or the match itself is taken, the expression, and whether only its
 * named group is kept. List entries are labelled by their target property.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// One piece of "Pick Substring", found by RegExp and saved to SaveSubStringTo.
	/// </summary>
	[JsonConfEditor(NameMember = "SaveSubStringTo")]
	[DataContract]
	public class SubString
	{
		[MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(Label = "Save Substring To", IsRequired = false, DefaultValue = null, HelpText = "Property the piece is written to.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public MFIdentifier SaveSubStringTo { get; set; }

		/// <summary>
		/// The two option texts are matched exactly by the ShowWhen of PickOnlySubexpression, so a
		/// spelling change must be made in both places.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "Condition Type", Options = "{selectOptions:[\"Pick text until RegExp\",\"Pick first founded RegExp\"]}", HelpText = "Take the text before the match, or the match itself.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ConditionType { get; set; }

		[JsonConfEditor(Label = "RegExp", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "C# style regular expression.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string RegExp { get; set; }

		/// <summary>
		/// Shown only for the match-itself option, in which case the expression must define a group
		/// named value, as in ID:(?&lt;value&gt;\d+).
		/// </summary>
		[JsonConfEditor(Label = "Pick Only Subexpression", HelpText = "Take only the group named \"value\" of the match.", DefaultValue = false, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Pick first founded RegExp'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool PickOnlySubexpression { get; set; }
	}
}
