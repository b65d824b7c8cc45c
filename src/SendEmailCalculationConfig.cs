/*
 * Holds the recipients, subject and body texts of an e-mail calculation. It also holds a switch
 * that only a system administrator can change, while the texts need only the VaultStructure level.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Settings of "Send Email". Nothing is sent unless a system administrator allows it.
	/// </summary>
	[DataContract]
	public class SendEmailCalculationConfig
	{
		/// <summary>
		/// Set to SysAdmin level, unlike the other members, so vault-structure editors can fill in
		/// the message but cannot turn sending on.
		/// </summary>
		[JsonConfEditor(Label = "Allow e-mail sending", HelpText = "Must be yes for e-mails to be sent.", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
		[DataMember(EmitDefaultValue = false)]
		public bool AllowEmailSending { get; set; }

		[JsonConfEditor(Label = "To", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Receivers separated by semicolons.")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string To { get; set; }

		[JsonConfEditor(Label = "Subject", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Subject { get; set; }

		[JsonConfEditor(Label = "Body", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "")]
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		public string Body { get; set; }
	}
}
