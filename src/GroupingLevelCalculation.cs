using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace PropertyCalculator
{
    /// <summary>
    /// "Grouping Level": a rule that holds further rules (Properties). The caller checks the
    /// level's own conditions; the nested rules then run in their order, each only where its own
    /// conditions hold. A nested grouping level works the same way one level deeper.
    /// </summary>
    public class GroupingLevelCalculation : Calculation
    {
        private readonly IEnumerable<ObjectClass> possibleClasses;

        public GroupingLevelCalculation(CommonCalculationSettings calculationSettings, IEnumerable<ObjectClass> possibleClasses) : base(calculationSettings)
        {
            this.possibleClasses = possibleClasses;
        }

        /// <summary>
        /// Validates every nested rule as CoreFunctionality validates the rules of a group: each
        /// finding's reference is prefixed with the nested rule's name, for example "Order.Order
        /// By". The names were set when the configuration was saved.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.Properties == null)
                yield break;

            // Nested rules can only reach the classes that pass this level's basic conditions, so
            // the classes are narrowed here as RemoveProperty narrows them for its own check.
            IEnumerable<ObjectClass> nestedClasses = NarrowPossibleClasses();

            foreach (AutomaticValueProperty nestedProperty in CalculatedProperty.Properties)
            {
                if (nestedProperty == null)
                    continue;

                var calculation = GetCalculationFromCalculatedPropertyConfig(
                    new CommonCalculationSettings(Vault, Configuration, TaskLauncher, nestedProperty, ConditionFunctionality, nestedProperty.SetValueTo), nestedClasses);

                IEnumerable<ValidationFinding> findings;
                if (calculation == null)
                {
                    findings = new[] { new ValidationFinding(ValidationFindingType.Error, "Calculation Type", $"Unknown calculation type \"{nestedProperty.DataType}\".") };
                }
                else
                {
                    findings = calculation.Validate();
                }

                foreach (var finding in findings.Concat(ConditionFunctionality.ValidateConditions(nestedProperty.Condition)))
                {
                    yield return new ValidationFinding(finding.Type, nestedProperty.Name + "." + finding.Reference, finding.Description);
                }
            }
        }

        /// <summary>
        /// Each nested rule builds its own calculation and writes straight into the object, so
        /// later rules see the results of earlier ones, as on the top level. An exception of a
        /// nested rule (for example History refusing the save) is not caught here.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || CalculatedProperty == null || CalculatedProperty.Properties == null)
            {
                Logger.Error($"Configurations are invalid for grouping level \"{CalculatedProperty?.Name}\".");
                return;
            }

            foreach (AutomaticValueProperty nestedProperty in CalculatedProperty.Properties)
            {
                if (nestedProperty == null)
                    continue;

                bool conditionErrors;
                if (!ConditionFunctionality.CheckConditions(out conditionErrors, obj, nestedProperty.Condition))
                    continue;

                var calculation = GetCalculationFromCalculatedPropertyConfig(
                    new CommonCalculationSettings(Vault, Configuration, TaskLauncher, nestedProperty, ConditionFunctionality, nestedProperty.SetValueTo), possibleClasses);

                if (calculation == null)
                {
                    Logger.Error($"Calculation type \"{nestedProperty.DataType}\" of rule \"{nestedProperty.Name}\" is not known.");
                    continue;
                }

                calculation.Calculate(obj);
            }
        }

        /// <summary>
        /// Null stays null: at run time no classes are given, and only validation narrows them.
        /// </summary>
        private IEnumerable<ObjectClass> NarrowPossibleClasses()
        {
            if (possibleClasses == null)
                return null;

            List<ObjectClass> finalClasses = possibleClasses.ToList();
            if (CalculatedProperty.Condition != null)
            {
                foreach (var classCondition in CalculatedProperty.Condition)
                {
                    if (classCondition != null && classCondition.ConditionType == "Basic Conditions")
                    {
                        List<ObjectClass> classesMatchingCondition =
                            SearchFunctionality.FindPossibleClassesConditionJA(Vault, classCondition.BasicConditions);
                        finalClasses = finalClasses.Where(x => classesMatchingCondition.Any(y => y.ID == x.ID)).ToList();
                    }
                }
            }
            return finalClasses;
        }
    }
}
