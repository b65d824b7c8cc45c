/*
 * Describes one automatic object update rule as a data contract that the configuration editor
 * shows and stores as JSON. A rule picks objects by object type, search conditions, extra
 * filtering conditions and vaults, and its flags control whether it runs, repeats or only
 * previews. Only super users may change any member, and members that hold their default value are
 * left out of the saved JSON.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace PropertyCalculator
{
	/// <summary>
	/// NameMember makes the editor label each rule in a list with its Name value.
	/// </summary>
	[DataContract]
	[JsonConfEditor(NameMember = "Name")]
	public class AutomaticObjectUpdate_Confs
	{
		/// <summary>
		/// With EmitDefaultValue off, a false value is left out of the saved JSON and reads back as
		/// false.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Activated", HelpText = "Is this rule running. For nonrecurring case, rule will be automatically deactivated.", DefaultValue = false)]
		public bool Activated { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Recurring Update", HelpText = "Is conditions from this rule checked periodically or only once. If once, 'Activated' will be automatically set to false after adding objects to queue.", DefaultValue = false)]
		public bool RecurringUpdate { get; set; }

		/// <summary>
		/// The HideWhen expression hides this field in the editor while the sibling RecurringUpdate
		/// value is true.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Preview Only", HelpText = "If set to True, objects are not added to update queue. Only amount of objects is informed.", DefaultValue = false, HideWhen = ".parent._children{.key == 'RecurringUpdate' && .value == true }")]
		public bool PreviewOnly { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[MFObjType]
		public MFIdentifier ObjectType { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Conditions", IsRequired = false, DefaultValue = null, HelpText = "Conditions used to search objects to update.")]
		public SearchConditionsJA Conditions { get; set; }
		
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Filtering Conditions", HelpText = "After getting objects to update, they are still filtered based on these conditions. For better performance, try to use Conditions instead whenever possible.")]
		public List<ConditionsConfig> FilteringConditions { get; set; }

		/// <summary>
		/// Only a null list is left out of the saved JSON; an empty list is still written.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(HelpText = "List of vaults where objects are updated. If empty, updates are done in every vaults.")]
		public List<MFVault> Vaults { get; set; }

		/// <summary>
		/// Starts as an empty string, so a new rule has a non-null label in the editor.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(DefaultValue = "")]
		public string Name { get; set; } = "";
	}
}
