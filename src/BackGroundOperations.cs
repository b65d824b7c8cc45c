/*
 * Groups the background features into one configuration node: the state transition settings and a
 * list of automatic object update rules.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace PropertyCalculator
{
	[DataContract]
	public class BackgroundOperations
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Alternative Automatic State Transitions")]
		public AutomaticStateTransitions StateTransitions { get; set; }

		/// <summary>
		/// Each list entry is one separate rule, labelled in the editor by its Name.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Automatic Object Update", HelpText = "Create rules to update any objects periodically.")]
		public List<AutomaticObjectUpdate_Confs> AutomaticObjectUpdates { get; set; }
	}
}
