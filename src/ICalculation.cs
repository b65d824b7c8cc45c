using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System.Collections.Generic;

namespace PropertyCalculator.Common
{
	/// <summary>
	/// A configured property calculation: validated when the configuration is saved, run on the
	/// object being saved.
	/// </summary>
	public interface ICalculation
	{
		IEnumerable<ValidationFinding> Validate();

		void Calculate(ObjVerEx obj);
	}
}
