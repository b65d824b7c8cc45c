/*
 * Writes a fixed configured value into a property, either replacing what the object has or adding
 * to it. Unless KeepPreviousContent is set, the property is cleared first. The configured value is
 * then converted to an API typed value and applied by data type. Lookups are added item by item,
 * multi-line text is appended on a new line, and other types are set directly. Only Value mode
 * writes a new value; other modes can at most clear the property.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public class StaticLookupValueCalculation : Calculation
    {
        private readonly StaticLookupValueCalculationConfig lookupconfigs;

        public StaticLookupValueCalculation(CommonCalculationSettings calculationSettings, StaticLookupValueCalculationConfig lookupconfigs)
            : base(calculationSettings)
        {
            this.lookupconfigs = lookupconfigs;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.CalculatedProperty.SetValueTo == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "SetValueTo", "Please determine for which property lookups are set.");

            // Validate checks CalculatedProperty.StaticLookupValue, while Calculate reads the
            // lookupconfigs given at construction.
            if (this.CalculatedProperty.StaticLookupValue == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "StaticLookupValue", "Fill values for StaticLookupValue.");
        }


        public override void Calculate(ObjVerEx obj)
        {
            // Any missing piece stops the calculation before anything on the object changes.
            if(obj == null || SetValueTo == null ||  lookupconfigs == null || lookupconfigs.Value == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing. Check errors in configuration page.");
                return;
            }
            PropertyDef propertyDef = this.PropertyDefCache.GetPropertyDef(this.SetValueTo);
            // Clearing first makes the additions below replace the old value rather than extend
            // it.
            if (!lookupconfigs.KeepPreviousContent)
            {
                obj.SetProperty(SetValueTo, propertyDef.DataType, null);
            }

            if (lookupconfigs.Value.Mode == TypedValueSettingMode.Value)
            {
                var tpValue = lookupconfigs.Value.TypedValue.ToApiObject(obj.Vault);
                var propValue = new PropertyValue();

                // A null typed value adds nothing, so a property cleared above stays empty.
                if (tpValue.Value != null)
                {
                    switch (propertyDef.DataType)
                    {
                        case MFDataType.MFDatatypeLookup:
                            obj.AddLookup(this.SetValueTo, tpValue.GetValueAsLookup().Item);
                            break;

                        case MFDataType.MFDatatypeMultiSelectLookup:
                            // Each configured lookup is added on its own: items 5 and 7 become two
                            // AddLookup calls.
                            foreach (Lookup lookup in tpValue.GetValueAsLookups())
                            {
                                obj.AddLookup(this.SetValueTo, lookup.Item);
                            }

                            break;
                        case MFDataType.MFDatatypeMultiLineText:
                            // The typed value's display form is what gets appended as text.
                            string valueAsString = tpValue.DisplayValue;
                            string oldValue = "";

                            // When the property has text, the new text goes on a new line after
                            // it; when it is absent or empty (also after the clearing above), it
                            // becomes the whole value.
                            if (obj.HasValue(this.SetValueTo))
                            {
                                oldValue = obj.GetPropertyText(this.SetValueTo) + Environment.NewLine;
                            }

                            // Existing text "First" and configured "Second" give "First", a
                            // newline, then "Second".
                            oldValue += valueAsString;
                            obj.SetProperty(SetValueTo, propertyDef.DataType, oldValue);
                            break;
                        default:
                            // Other data types get the raw value under this property's ID,
                            // replacing any existing value whatever KeepPreviousContent says.
                            propValue.TypedValue.SetValue(propertyDef.DataType, tpValue.Value);
                            propValue.PropertyDef = propertyDef.ID;
                            obj.SetProperty(propValue);
                            break;
                    }
                }
            }
        }
    }
}
