/*
 * Defines the settings tree that system administrators edit in the vault application's JSON
 * configuration editor. The root Configuration holds general settings, calculation rules, value
 * list operations and background operations, and GeneralSettings groups configuration history with
 * the related-object update settings. Every member is a data contract member whose Security
 * attribute limits changes to system administrators, and most use EmitDefaultValue = false, so
 * null, false and zero values are left out when serialized. Settings and RelobjSettings start as
 * new instances in their initializers, while the other nested sections stay null until they are
 * configured.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonEditor;
using MFiles.VAF.Core;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
    [DataContract]
	public class Configuration
        : ConfigurationBase
    {
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(HelpText = "Under settings there is some general settings that affects how the application works.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public GeneralSettings Settings { get; set; } = new GeneralSettings();
        
        /// <summary>
        /// Stays null until an administrator adds rules, and the editor labels each list entry as a
        /// Calculated Property Group.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Calculation Rules", HelpText = "All calculation rules are defined in this section.",
            ChildName = "Calculated Property Group")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public List<ClassWithCalculatedProperties> Classes { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Value List Operations", HelpText = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public ValuelistOperations ValuelistOperations { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Background Operations", HelpText = "Collection of generic background operations.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public BackgroundOperations BgOperations { get; set; }
    }
    #region Configuration Inner Classes
    [DataContract]
    public class GeneralSettings
    {
        /// <summary>
        /// Null unless configured, and SaveConfsToVault.SaveToVault treats a null history as
        /// deactivated.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Configuration History", HelpText = "Sometimes functionality gets broken when updating admin configurations. Here you can set configurations to be automatically saved to vault object.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public ConfigurationHistory ConfHistory { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label= "Update Related Objects", HelpText = "")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
		public RelatedObjectsSettings RelobjSettings { get; set; } = new RelatedObjectsSettings();
	}

	[DataContract]
    public class RelatedObjectsSettings
    {
        /// <summary>
        /// Ties this value to the recurring background operation
        /// UpdateObjectsRecurringBackgroundOperation in the PropertyCalculator queue. The
        /// initializer casts a 60-minute TimeSpan to a Frequency, and without EmitDefaultValue =
        /// false the value is always written out.
        /// </summary>
        [DataMember]
        [RecurringOperationConfiguration("PropertyCalculator", "UpdateObjectsRecurringBackgroundOperation", Label = "Related object update frequency")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public Frequency Frequency { get; set; } = (Frequency)new TimeSpan(0, 60, 0);
        
        /// <summary>
        /// False by default and then omitted from serialized output. When true, objects are updated
        /// even if newer versions already exist, as the help text describes.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Disable Optimization for multi vault environment", DefaultValue = false, HelpText = "By default, new version of related objects are not counted if object is already modified after update is required. If new object version is coming from other vault, it is possible that new version is created but the calculations are not done correctly. By setting this to 'yes', the object is updated even if new versions are already created. This might cause unnecessary object versions but keep information always up-to-date.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public bool DisableOptimization { get; set; }

        /// <summary>
        /// A configuration that omits the value gets the editor's default of 120.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Do not update immediately if modified in past (seconds)", DefaultValue = 120, HelpText = "Do not update object in real time if it is modified recently.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public int DisableImmediateUpdateIfModifiedIn { get; set; } = 120;

        /// <summary>
        /// The initializer and the editor default both use 5000.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Max number of objects to update in one run", DefaultValue = 5000, HelpText = "If update queue is longer than this value, rest will be left for later run.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin)]
        public int MaxNumberOfObjectsToUpdate { get; set; } = 5000;
    }
    #endregion
}
