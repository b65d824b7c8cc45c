using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
    /// <summary>
    /// Rules applied when value-list items are added.
    /// </summary>
    [DataContract]
    public class ValuelistOperations
    {
        /// <summary>
        /// A new item must match the pattern of every activated rule of its list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Value List Validation", HelpText = "Patterns new value-list items must match.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public List<VLValidation> ValuelistValidation { get; set; }
    }
}
