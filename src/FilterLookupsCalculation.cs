/*
 * Builds a lookup value from the objects referenced by a source property, keeping only those that
 * pass the configured conditions. The result is written into the target property. When no source
 * is configured, the target's own current references are filtered, so the calculation trims its
 * existing selection. An empty source clears the target, and if no object passes, an empty lookup
 * list is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFilesAPI;
namespace PropertyCalculator
{
    public class FilterLookupsCalculation : Calculation
    {
        private readonly FilterLookupsCalculationConfig filteringRules;

        public FilterLookupsCalculation(CommonCalculationSettings calculationSettings, FilterLookupsCalculationConfig filteringRules) : base(calculationSettings)
        {
            this.filteringRules = filteringRules;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be empty.");
            else
            {
                var valueTo = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (valueTo.DataType != MFDataType.MFDatatypeLookup
                    && valueTo.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Property for Value",
                        "Property for Value should be lookup or multiselect lookup.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || filteringRules == null)
            {
                Logger.Error($"Configurations are invalid for property ID: {SetValueTo?.ToString()}");
                return;
            }

            // A null LookUpValuesFrom falls back to SetValueTo itself.
            List<ObjVerEx> getLookedUpObjects = filteringRules.LookUpValuesFrom == null
                ? obj.GetDirectReferences(SetValueTo)
                : obj.GetDirectReferences(filteringRules.LookUpValuesFrom);

            if (getLookedUpObjects.Count < 1)
            { 
                // An empty source clears the target.
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, null);
                return;
            }

            ILookups outputList = new Lookups();
            foreach (var getLookedUpObjectIfExists in getLookedUpObjects)
            {
                // Conditions are checked with the referenced object as subject and obj as context;
                // null references are skipped.
                if(getLookedUpObjectIfExists != null && ConditionFunctionality.CheckConditions(out _, getLookedUpObjectIfExists, filteringRules.Condition, obj))
                {
                    var lookup = new Lookup()
                    {
                        Item = getLookedUpObjectIfExists.ID,
                        ObjectType = getLookedUpObjectIfExists.Type
                    };
                    // Index -1 appends, so the kept objects stay in the order they were read.
                    outputList.Add(-1, lookup);
                }
            }

            var value = new PropertyValue()
            {
                PropertyDef = SetValueTo.ID
            };

            // The list is written with the target's own data type.
            value.Value.SetValue(PropertyDefCache.GetPropertyDef(SetValueTo).DataType, outputList);
            obj.SetProperty(value);
        }
    }
}
