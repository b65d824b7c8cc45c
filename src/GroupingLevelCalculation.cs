using System.Collections.Generic;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace PropertyCalculator
{
    /// <summary>
    /// "Grouping Level". Not implemented yet: it validates clean and changes nothing.
    /// </summary>
    public class GroupingLevelCalculation : Calculation
    {
        private readonly IEnumerable<ObjectClass> possibleClasses;

        public GroupingLevelCalculation(CommonCalculationSettings calculationSettings, IEnumerable<ObjectClass> possibleClasses) : base(calculationSettings)
        {
            this.possibleClasses = possibleClasses;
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
