/*
 * Describes how pieces are cut from one text, as a serializable data contract shown in the VAF
 * configuration editor. It holds the source text, the ordered SubString entries, whether each
 * piece is removed from the source, and what to do when a match fails. Every member can be changed
 * only at the VaultStructure user level.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Pick Substring": pieces of the expanded PickSubstringsFrom text written to
	/// properties, one SubString after another.
	/// </summary>
	[DataContract]
	public class PickSubStringsCalculationConfig
	{
		/// <summary>
		/// DefaultValue only seeds the editor, so an instance built in code still holds null here.
		/// </summary>
		[JsonConfEditor(Label = "Pick Substrings From", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Text the substrings are picked from.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string PickSubstringsFrom { get; set; }

		[JsonConfEditor(Label = "Substrings", HelpText = "Picked in the listed order.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<SubString> SubStrings { get; set; }

		[JsonConfEditor(Label = "Remove Substring From Main String", HelpText = "Each picked piece is removed before the next one is picked.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool RemoveSubstringFromMainString { get; set; }

		/// <summary>
		/// Left empty, errors are ignored.
		/// </summary>
		[JsonConfEditor(TypeEditor = "options", Label = "In Error Case", Options = "{selectOptions:[\"Show error for user\",\"Write error to log\"]}", HelpText = "What happens when a pattern does not match.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string InErrorCase { get; set; }

		/// <summary>
		/// ShowWhen compares against the exact option text of InErrorCase, so both strings must
		/// change together.
		/// </summary>
		[JsonConfEditor(Label = "Error Message For User", HelpText = "", ShowWhen = ".parent._children{.key == 'InErrorCase' && .value == 'Show error for user'}")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ErrorMessageForUser { get; set; }
	}
}
