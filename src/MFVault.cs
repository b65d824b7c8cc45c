using MFiles.VAF.Configuration;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace PropertyCalculator
{
	/// <summary>
	/// A vault a background operation is limited to, compared with the vault's session GUID.
	/// </summary>
	[JsonConfEditor(NameMember = "VaultGuid")]
	[DataContract]
	public class MFVault
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Vault GUID", HelpText = "For example {C840BE1A-5B47-4AC0-8EF7-835C166C8E24}.")]
		public string VaultGuid { get; set; }
	}
}
