/*
 * Holds the settings that name which object's file receives each saved configuration: either one
 * GUID, or one entry per vault when vault-specific settings are on. Only system administrators can
 * change them. ObjGUID and ObjGUIDsbyVault are shown in turn as UseVaultSpesificSettings changes.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
    /// <summary>
    /// Where each saved configuration is written: the file of the object with ObjGUID, or with
    /// vault-specific settings the object listed for the current vault.
    /// </summary>
    [DataContract]
    public class ConfigurationHistory
    {
        /// <summary>
        /// False by default, and left out of the saved JSON while false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Activated", HelpText = "", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public bool Activated { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Use Vault Specific Settings", HelpText = "Choose the object per vault.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public bool UseVaultSpesificSettings { get; set; }

        /// <summary>
        /// Hidden while vault-specific settings are on; the per-vault list takes its place.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Object GUID", HelpText = "GUID of the object whose file gets the configuration.", HideWhen = ".parent._children{.key == 'UseVaultSpesificSettings' && .value == true}")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public string ObjGUID { get; set; }

        /// <summary>
        /// Each entry pairs a vault GUID with an object GUID, and the editor labels entries by
        /// VaultGuid.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Objects By Vault", HelpText = "", ShowWhen = ".parent._children{.key == 'UseVaultSpesificSettings' && .value == true}")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public List<ObjGUIDByVault> ObjGUIDsbyVault { get; set; }
    }

    /// <summary>
    /// The configuration object of one vault.
    /// </summary>
    [JsonConfEditor(NameMember = "VaultGuid")]
    [DataContract]
    public class ObjGUIDByVault
    {
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Vault GUID", HelpText = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public string VaultGuid { get; set; }

        /// <summary>
        /// GUID of the object used for this entry's vault.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Object GUID", HelpText = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public string ObjGUID { get; set; }
    }
}
