/*
 * Configuration for a file operation that adds a prefix and a postfix to file names; both texts
 * can contain placeholders.
 */
using MFiles.VAF.Configuration;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PropertyCalculator
{

	[DataContract]
	public class FileOperationConfig
	{

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Operation type", DefaultValue = FileOperationType.PrefixPostfix)]
		public FileOperationType OperationType { get; set; }

		/// <summary>
		/// When false, a prefix or postfix is added only if the file name does not already start or
		/// end with that text. If a placeholder resolves to a different value, the text counts as
		/// missing and is added again.
		/// </summary>
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(DefaultValue = false, Label = "Always add prefix and postfix", HelpText = "If set to true prefix and postfix are added even if the file name already starts or ends with the same text. By default only a missing postfix and prefix is added. Note that a changing placeholder value is considered as a missing prefix/postfix and would be always added if it does not match the start or the end of the current file name.")]
		public bool AlwaysAddPrefixAndPostfix { get; set; }

		/// <summary>
		/// Both texts default to empty strings rather than null, so they are never null unless set
		/// to null.
		/// </summary>
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(DefaultValue = "", Label = "Prefix", HelpText = "Prefix to be added to file name(s).", TypeEditor = "placeholderText")]
		public string Prefix { get; set; } = string.Empty;

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(DefaultValue = "", Label = "Postfix", HelpText = "Postfix to be added to file name(s).", TypeEditor = "placeholderText")]
		public string Postfix { get; set; } = string.Empty;
	}
}
