using System.Collections.Generic;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace PropertyCalculator
{
    /// <summary>
    /// "Order Lookup Values". Not implemented yet: it validates clean and changes nothing.
    /// </summary>
    public class OrderLookupsCalculation : Calculation
    {
        private readonly OrderLookupsCalculationConfig lookupOrdering;

        public OrderLookupsCalculation(CommonCalculationSettings calculationSettings, OrderLookupsCalculationConfig lookupOrdering) : base(calculationSettings)
        {
            this.lookupOrdering = lookupOrdering;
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
