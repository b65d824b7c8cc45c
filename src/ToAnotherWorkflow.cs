using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace PropertyCalculator
{
	/// <summary>
	/// Target of a transition into another workflow. The Workflow member drives which states the
	/// ToState picker offers.
	/// </summary>
	[DataContract]
	[MFWorkflow(RefMember = "Workflow")]
	public class ToAnotherWorkflow
	{
		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[MFWorkflow]
		public MFIdentifier Workflow { get; set; }

		[Security(ChangeBy = Security.UserLevel.VaultStructure)]
		[DataMember(EmitDefaultValue = false)]
		[MFState]
		public MFIdentifier ToState { get; set; }
	}
}
