/*
 * Groups automatic state transitions under one workflow and the object types they apply to. Every
 * member needs the SuperUser level, and entries are labelled by the workflow.
 */
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace PropertyCalculator
{
	/// <summary>
	/// Alternative automatic state transitions of one workflow, for objects of ObjectTypes.
	/// </summary>
	[JsonConfEditor(NameMember = "Workflow")]
	[DataContract]
	public class WorkFlowConfs
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[MFWorkflow]
		public MFIdentifier Workflow { get; set; }

		/// <summary>
		/// A list, so several object types can share one workflow's transitions.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[MFObjType]
		[JsonConfEditor(Label = "Object Types", HelpText = "Types of the objects searched for transitions.")]
		public List<MFIdentifier> ObjectTypes { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = UserLevel.SuperUser)]
		[JsonConfEditor(Label = "Automatic State Transitions", HelpText = "")]
		public List<AutomaticStateTransition> AutomaticStateTransitions { get; set; }
	}
}
