using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFilesAPI;

namespace PropertyCalculator
{
    /// <summary>
    /// "Order Lookup Values": writes the objects referenced by LookUpValuesFrom to the target,
    /// ordered by the OrderBy text expanded on each of them.
    /// </summary>
    public class OrderLookupsCalculation : Calculation
    {
        private const string Alphabetical = "Alphabetical";
        private const string Numerical = "Numerical";

        private readonly OrderLookupsCalculationConfig lookupOrdering;

        public OrderLookupsCalculation(CommonCalculationSettings calculationSettings, OrderLookupsCalculationConfig lookupOrdering) : base(calculationSettings)
        {
            this.lookupOrdering = lookupOrdering;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            PropertyDef valueTo = null;
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be empty.");
            }
            else
            {
                valueTo = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (valueTo == null
                    || (valueTo.DataType != MFDataType.MFDatatypeLookup
                    && valueTo.DataType != MFDataType.MFDatatypeMultiSelectLookup))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Property for Value",
                        "Property for Value should be lookup or multiselect lookup.");
                    valueTo = null;
                }
            }

            if (lookupOrdering == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Order Lookup Values",
                    "Section needs to be filled.");

                yield break;
            }

            if (lookupOrdering.LookUpValuesFrom == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Lookup values from",
                    "Lookup values from cannot be empty.");
            }
            else
            {
                var valuesFrom = PropertyDefCache.GetPropertyDef(lookupOrdering.LookUpValuesFrom);
                if (valuesFrom == null
                    || (valuesFrom.DataType != MFDataType.MFDatatypeLookup
                    && valuesFrom.DataType != MFDataType.MFDatatypeMultiSelectLookup))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Lookup values from",
                        "Lookup values from should be lookup or multiselect lookup.");
                }
                // Order By is expanded on each referenced object, so value list items, which are
                // not objects, cannot be ordered.
                else if (Vault.ValueListOperations.GetValueList(valuesFrom.ValueList)?.RealObjectType == false)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Lookup values from",
                        "Lookup values from needs to link to objects and not to value list items.");
                }
                else if (valueTo != null && valueTo.ValueList != valuesFrom.ValueList)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Property for Value",
                        "Property for Value should list the same objects as Lookup values from.");
                }
            }

            if (lookupOrdering.OrderType != Alphabetical && lookupOrdering.OrderType != Numerical)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Order Type",
                    "Order Type should be Alphabetical or Numerical.");
            }

            if (string.IsNullOrWhiteSpace(lookupOrdering.OrderBy))
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Order By",
                    "Order By cannot be empty. Use placeholders of the listed objects, for example %PROPERTY_0%.");
            }

            if (lookupOrdering.AmountOfLookups < 0)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Number Of Lookups To Pick",
                    "Number Of Lookups To Pick cannot be negative. Use 0 to keep all values.");
            }
            else if (valueTo != null && valueTo.DataType == MFDataType.MFDatatypeLookup && lookupOrdering.AmountOfLookups != 1)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Warning,
                    "Number Of Lookups To Pick",
                    "Property for Value is single select, so only the first value after ordering is kept.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || lookupOrdering == null
                || lookupOrdering.LookUpValuesFrom == null)
            {
                Logger.Error($"Configurations are invalid for property ID: {SetValueTo?.ToString()}");
                return;
            }

            var valueTo = PropertyDefCache.GetPropertyDef(SetValueTo);
            if (valueTo == null
                || (valueTo.DataType != MFDataType.MFDatatypeLookup
                && valueTo.DataType != MFDataType.MFDatatypeMultiSelectLookup))
            {
                Logger.Error($"Ordered lookups can only be set to lookup type property. Property ID: {SetValueTo}");
                return;
            }

            // An object listed twice is ordered once, at its first place.
            List<ObjVerEx> lookedUpObjects = obj.GetDirectReferences(lookupOrdering.LookUpValuesFrom)
                .Where(x => x != null)
                .GroupBy(x => new { x.Type, x.ID })
                .Select(g => g.First())
                .ToList();

            PlaceholderTemplateSettings placeholderTemplateSettings = new PlaceholderTemplateSettings
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = CommandProviders.GetDefaultProviders()
            };

            // Each object is paired with its expanded Order By text. The sorts below are stable,
            // so objects with the same text keep the order of the source property.
            var keyedObjects = lookedUpObjects
                .Select(x => new { Object = x, Key = (x.ExpandPlaceholders(lookupOrdering.OrderBy ?? "", placeholderTemplateSettings).Text ?? "").Trim() })
                .ToList();

            List<ObjVerEx> orderedObjects;
            if (lookupOrdering.OrderType == Numerical)
            {
                // Decimal commas are read as dots, as CalculateExpression does. Objects whose text
                // is not a number come last in their source order, also when reversed.
                var numbered = keyedObjects
                    .Select(x => new { x.Object, IsNumber = TryParseNumber(x.Key, out double number), Number = number })
                    .ToList();
                var numbers = numbered.Where(x => x.IsNumber);
                orderedObjects = (lookupOrdering.ReverseOrder
                        ? numbers.OrderByDescending(x => x.Number)
                        : numbers.OrderBy(x => x.Number))
                    .Select(x => x.Object)
                    .Concat(numbered.Where(x => !x.IsNumber).Select(x => x.Object))
                    .ToList();
            }
            else
            {
                orderedObjects = (lookupOrdering.ReverseOrder
                        ? keyedObjects.OrderByDescending(x => x.Key, StringComparer.CurrentCultureIgnoreCase)
                        : keyedObjects.OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
                    .Select(x => x.Object)
                    .ToList();
            }

            // 0 keeps every value; a single-select target can only hold the first one.
            if (lookupOrdering.AmountOfLookups > 0)
            {
                orderedObjects = orderedObjects.Take(lookupOrdering.AmountOfLookups).ToList();
            }
            if (valueTo.DataType == MFDataType.MFDatatypeLookup)
            {
                orderedObjects = orderedObjects.Take(1).ToList();
            }

            Lookups outputList = new Lookups();
            foreach (var orderedObject in orderedObjects)
            {
                var lookup = new Lookup()
                {
                    Item = orderedObject.ID,
                    ObjectType = orderedObject.Type
                };
                outputList.Add(-1, lookup);
            }

            // No referenced objects leave the target empty.
            var value = new PropertyValue()
            {
                PropertyDef = SetValueTo.ID
            };
            value.Value.SetValue(valueTo.DataType, outputList);
            obj.SetProperty(value);
        }

        private static bool TryParseNumber(string text, out double number)
        {
            return double.TryParse((text ?? "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
