/*
 * Configuration record for one automatic workflow state transition: a workflow and a source state,
 * plus a target state that is either in the same workflow or in another workflow, optionally
 * narrowed by search conditions.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// The editor labels each entry with its Name, and the MFWorkflow reference ties the state
	/// pickers below to the selected Workflow.
	/// </summary>
	[JsonConfEditor(NameMember = "Name")]
	[DataContract]
	[MFWorkflow(RefMember = "Workflow")]
	public class AutomaticStateTransition
	{
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[MFWorkflow]
		public MFIdentifier Workflow { get; set; }

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[MFState]
		public MFIdentifier FromState { get; set; }

		/// <summary>
		/// Chooses between the two target fields: when true, the editor shows ToAnotherWorkflow and
		/// hides ToState; otherwise the reverse.
		/// </summary>
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Move to another workflow", HelpText = "", DefaultValue = false)]
		public bool ChangeWorkflow { get; set; }

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "To State", HelpText = "", Hidden = true, ShowWhen = ".parent._children{.key == 'ChangeWorkflow' && .value == true}")]
		public ToAnotherWorkflow ToAnotherWorkflow { get; set; }

		/// <summary>
		/// AllowEmpty lets the target state be left unset.
		/// </summary>
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[MFState(AllowEmpty = true)]
		[JsonConfEditor(Label = "To State", HelpText = "", Hidden = false, HideWhen = ".parent._children{.key == 'ChangeWorkflow' && .value == true}")]
		public MFIdentifier ToState { get; set; }

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Conditions", IsRequired = false, DefaultValue = null, HelpText = "")]
		public SearchConditionsJA Conditions { get; set; }
	
		/// <summary>
		/// Hidden from the editor and defaults to an empty string, so entries get a label only if
		/// Name is set elsewhere.
		/// </summary>
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Hidden = true, DefaultValue = "")]
		public String Name { get; set; } = "";

	}
}
