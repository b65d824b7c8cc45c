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
    /// "Order Lookup Values": writes the objects referenced by LookUpValuesFrom (or the target
    /// itself) to the target, ordered by the OrderBy text expanded on each of them.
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
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be empty.");
            }
            else
            {
                var valueTo = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (valueTo.DataType != MFDataType.MFDatatypeLookup
                    && valueTo.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Property for Value",
                        "Property for Value should be lookup or multiselect lookup.");
                }
            }

            if (lookupOrdering == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Order Lookup Values",
                    "Section needs to be filled.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || lookupOrdering == null)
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

            // An object listed twice is ordered once, at its first place. With no LookUpValuesFrom
            // the target orders its own references, as Filter Lookup Values filters them.
            List<ObjVerEx> lookedUpObjects = obj.GetDirectReferences(lookupOrdering.LookUpValuesFrom ?? SetValueTo)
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
