/*
 * Holds the settings for alternative automatic state transitions: an on/off switch, the workflows
 * they apply to and the vaults that limit them, each editable only by super users.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace PropertyCalculator
{
	[DataContract]
	public class AutomaticStateTransitions
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Activated", HelpText = "", DefaultValue = false)]
		public bool Activated { get; set; }

		/// <summary>
		/// A null list is omitted from the saved JSON and reads back as null.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(HelpText = "List of workflows using alternative automatic state transitions.")]
		public List<WorkFlowConfs> Workflows { get; set; }

		/// <summary>
		/// Like Workflows, a null list is not written out, so code reading it must allow for null
		/// as well as empty.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(HelpText = "List of vaults where state transitions are activated. If empty, transitions are always done.")]
		public List<MFVault> Vaults { get; set; }
	}
}
