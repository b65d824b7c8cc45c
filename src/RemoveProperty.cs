/*
 * Removes one property from objects, while validation checks that no class the calculation can
 * reach defines that property as part of its structure. Validate starts from the classes given at
 * construction and narrows them with each "Basic Conditions" entry. It then reports an error for
 * each remaining class whose associated property definitions include the property. Calculate
 * removes the property only when the object has it, and it logs any failure instead of letting it
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace PropertyCalculator
{
    public class RemoveProperty : Calculation
    {
        public RemoveProperty(CommonCalculationSettings calculationSettings, IEnumerable<ObjectClass> possibleClassesFromGroupFilter) :
           base(calculationSettings)
        {
            this.possibleClassesFromGroupFilter = possibleClassesFromGroupFilter;
        }

        /// <summary>
        /// Classes the group filter allows; Validate starts from this set, and conditions can only
        /// shrink it.
        /// </summary>
        readonly IEnumerable<ObjectClass> possibleClassesFromGroupFilter;

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.CalculatedProperty.SetValueTo == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Value cannot be empty.");

            // Working list of candidate classes; each basic condition replaces it with a narrower
            // list.
            List<ObjectClass> finalClasses = new List<ObjectClass>();
            finalClasses.AddRange(possibleClassesFromGroupFilter);

            if (CalculatedProperty.Condition != null && CalculatedProperty.Condition.Count > 0)
            {
                foreach (var classCondition in CalculatedProperty.Condition)
                {
                    if (classCondition.ConditionType == "Basic Conditions")
                    {
                        List<ObjectClass> classesMatchingCondition =
                            SearchFunctionality.FindPossibleClassesConditionJA(this.Vault, classCondition.BasicConditions);
                        // Keeps classes by ID: filter classes {1,2,3} and a condition matching
                        // {2,3,5} leave {2,3}, and a second condition matching {3} leaves {3}.
                        // Condition types other than "Basic Conditions" don't narrow the list.
                        finalClasses = finalClasses.Where(x => classesMatchingCondition.Any(y => y.ID == x.ID)).ToList();
                    }
                }
            }

            foreach (ObjectClass classConfig in finalClasses)
            {
                // When SetValueTo is null, the comparison is against null and matches no class, so
                // only the empty-value error is reported.
                if (classConfig.AssociatedPropertyDefs.Cast<AssociatedPropertyDef>().ToList().Any(x => x.PropertyDef == CalculatedProperty.SetValueTo?.ID))
                {
                    yield return new ValidationFinding(ValidationFindingType.Error,
                        "Property for Value",
                        "Property cannot be removed from the class " + classConfig.Name + " because it is part of the " +
                        "class's structure. Please limit class out with extra conditions.");
                }
            }

        }

        public override void Calculate(ObjVerEx obj)
        {
            // Without an object or a target property there is nothing to remove, so the call logs
            // and returns.
            if (obj == null || SetValueTo == null)
            {
                Logger.Error($"Object or property is null. Property cannot be removed.");
                return;
            }
            try
            {
                // Objects that lack the property pass through unchanged instead of going to
                // RemoveProperty.
                if (obj.HasProperty(SetValueTo.ID))
                {
                    obj.RemoveProperty(SetValueTo);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so a failed removal does not propagate to
                // the caller.
                Logger.Error(e, $"Following error found while trying remove the property.");
            }
        }
    }
}
