using System.Collections.Generic;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace PropertyCalculator
{
    /// <summary>
    /// "File Operation". Not implemented yet: it validates clean and changes nothing.
    /// </summary>
    public class FileOperation : Calculation
    {
        private readonly FileOperationConfig fileOperation;

        public FileOperation(CommonCalculationSettings calculationSettings, FileOperationConfig fileOperation) : base(calculationSettings)
        {
            this.fileOperation = fileOperation;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            yield break;
        }

        public override void Calculate(ObjVerEx obj)
        {
        }
    }
}
