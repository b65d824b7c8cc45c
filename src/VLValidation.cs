/*
 * Holds one value list validation entry for the configuration editor: an activation flag, the
 * value list, a regular expression and the message for a failed validation. The selected value
 * list is used as the entry's name in the editor.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonEditor;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using MFiles.VAF;

namespace PropertyCalculator
{
    [JsonConfEditor(NameMember = "Valuelist")]
    [DataContract]
    public class VLValidation
    {
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label= "Activated", HelpText = "", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public bool Activated { get; set; }

        /// <summary>
        /// Optional and may be left empty in the editor, and no default is assigned.
        /// </summary>
        [DataMember(IsRequired = false)]
        [MFValueList(Required = false, AllowEmpty = true)]
        [JsonConfEditor(IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public MFIdentifier Valuelist { get; set; }
        
        /// <summary>
        /// Both strings default to empty, and with EmitDefaultValue = false a null value is left
        /// out when serialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "RegExp", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "C# style Regular Expression to define correctnes of Value.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public string RegExp { get; set; } = "";
        
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Message For Failed Validation", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Error message showed for user if new value is not passing validation.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public string ValidationFailedMessage { get; set; } = "";
    }
}
