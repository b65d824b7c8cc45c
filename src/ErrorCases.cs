/*
 * Describes one error case in a list of such cases. The editor captions each case with its
 * ErrorName. Each Block flag is independent and defaults to false, and every member is left out of
 * the serialized form while at its default. Only users at vault structure level may change any of
 * them.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// A case that blocks the operations its Block flags name when its conditions match.
	/// </summary>
	[JsonConfEditor(NameMember = "ErrorName")]
	[DataContract]
	public class ErrorCases
	{
		/// <summary>
		/// NameMember on the class points here, so this text labels the case in the editor's list.
		/// </summary>
		[JsonConfEditor(Label = "Error Name", HelpText = "Name of this error case.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ErrorName { get; set; }

		/// <summary>
		/// Edited as placeholder text, so the message can include values of the object.
		/// </summary>
		[JsonConfEditor(Label = "Error Message", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Message shown to the user when the action is blocked.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// With none of the four Block flags set, the case blocks nothing.
		/// </summary>
		[JsonConfEditor(Label = "Block Modification", HelpText = "", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool BlockModification { get; set; }

		[JsonConfEditor(Label = "Block CheckOut", HelpText = "", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool BlockCheckOut { get; set; }

		[JsonConfEditor(Label = "Block Delete", HelpText = "", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool BlockDelete { get; set; }

		[JsonConfEditor(Label = "Block Destroy", HelpText = "", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool BlockDestroy { get; set; }

		[JsonConfEditor(Label = "Block Users Only", HelpText = "If yes, actions made by the server are not blocked.", DefaultValue = false)]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public bool BlockUsersOnly { get; set; }

		/// <summary>
		/// The JSON key is the member name Condition, so renaming the member changes the stored
		/// key.
		/// </summary>
		[JsonConfEditor(Label = "Conditions", HelpText = "All conditions must hold for the error to be raised.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public List<ConditionsConfig> Condition { get; set; }
	}
}
