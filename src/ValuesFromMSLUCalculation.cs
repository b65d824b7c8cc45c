/*
 * Fills the target property from objects referenced by a lookup property on the current object. It
 * runs a CalculateExpression once for each referenced object that passes the configured
 * conditions. Unless earlier content is to be kept, the target is cleared first. The expression
 * and its result then go into the same target once per object, in reference order. Validate
 * requires the lookup to point at real objects rather than value-list items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;

namespace PropertyCalculator
{
    public class ValuesFromMSLUCalculation : Calculation
    {
        /// <summary>
        /// Stored separately so that each CalculateExpression built in Calculate receives the same
        /// settings.
        /// </summary>
        private readonly CommonCalculationSettings calculationSettings;
        private readonly string expression;
        private readonly bool keepPreviousContent;
        private readonly bool addNewValuesToBeginning;
        private readonly ValuesFromMSLUCalculationConfig valuesFromMSLU;

        public ValuesFromMSLUCalculation(CommonCalculationSettings calculationSettings, string expression, bool keepPreviousContent,
            bool addNewValuesToBeginning, ValuesFromMSLUCalculationConfig valuesFromMSLU) : base(calculationSettings)
        {
            this.calculationSettings = calculationSettings;
            this.expression = expression;
            this.keepPreviousContent = keepPreviousContent;
            this.addNewValuesToBeginning = addNewValuesToBeginning;
            this.valuesFromMSLU = valuesFromMSLU;
        }

        // Checking if valuesFromMSLU includes valid settings.
        public override IEnumerable<ValidationFinding> Validate()
        {
            // A missing target is reported, but checking continues; a missing section or lookup
            // property ends validation.
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be empty.");
            }

            if (CalculatedProperty.ValuesFromMSLU == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "ValuesFromMSLU",
                    "Section needs to be filled.");

                yield break;
            }

            if (CalculatedProperty.ValuesFromMSLU.MultiselectLookup == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Multiselect Lookup",
                    "Multiselect lookup needs to be filled.");

                yield break;
            }

            var multiselectLookup = PropertyDefCache.GetPropertyDef(CalculatedProperty.ValuesFromMSLU.MultiselectLookup);
            // A single-select lookup also passes this check.
            if (multiselectLookup.DataType != MFDataType.MFDatatypeLookup
                && multiselectLookup.DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Multiselect Lookup",
                    "Property selected to Multiselect Lookup -field, is not multiselect lookup type.");
            }

            // If the value list cannot be found, ?. gives null, and null == false is false, so no
            // finding is raised.
            if (Vault.ValueListOperations.GetValueList(multiselectLookup.ValueList)?.RealObjectType == false)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Multiselect Lookup",
                    "The Multi-select property needs to link to objects and not to value list items.");
            }
        }

        /// <summary>
        /// Unlike the other calculations, this one does not check obj for null.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (SetValueTo == null
                || valuesFromMSLU == null
                || valuesFromMSLU.MultiselectLookup == null)
            {
                Logger.Info($"ValuesFromMSLU: setValueTo and Multiselect lookup cannot be empty in configurations.");
                return;
            }

            var valueTo = PropertyDefCache.GetPropertyDef(SetValueTo);

            //Clear this property from objects property, if it's wished.
            if (!keepPreviousContent)
                obj.SetProperty(SetValueTo, valueTo.DataType, null);

            // The clearing above runs before this check, so the target is emptied even when the
            // lookup property is absent or has no references.
            if (!obj.HasProperty(valuesFromMSLU.MultiselectLookup))
            { return; }
            
            // Get MSLU property's referenced objects
            List<ObjVerEx> multiLookups = obj.GetDirectReferences(valuesFromMSLU.MultiselectLookup);

            if (multiLookups.Count < 1)
            { return; }

            foreach (ObjVerEx multiLookupItem in multiLookups)
            {
                // Conditions are checked with the referenced object as subject and obj as context.
                if (ConditionFunctionality.CheckConditions(out _,
                                multiLookupItem, valuesFromMSLU.ConditionsForListedObject, obj))
                {
                    // A new CalculateExpression is built for each passing object, with that object
                    // as its source, and each one writes into obj in turn.
                    var calculateFromObject = new CalculateExpression(calculationSettings, expression, true, addNewValuesToBeginning, multiLookupItem);
                    // Set the calculation result value to property, which we got selectd in the Property for Value field (SetValueTo)
                    calculateFromObject.Calculate(obj);

                }

            }
        }
    }
}
