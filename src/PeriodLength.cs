/*
 * Measures the time between a start and an end date property on the object in days, hours, minutes
 * or seconds. It adds an optional modifier and writes the result into the target property.
 * Validate checks the target, then the period section, then each date property for existence and
 * date or time type. Calculate clears the target whenever reading the dates or writing the result
 * throws.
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
    public class PeriodLength : Calculation
    {
        private readonly PeriodCountCalculationConfig periodLength;

        public PeriodLength(CommonCalculationSettings calculationSettings, PeriodCountCalculationConfig periodLength) : base(calculationSettings)
        {
            this.periodLength = periodLength;
        }

        /// <summary>
        /// The target is checked first; a missing PeriodLength section stops validation.
        /// </summary>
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
                var value = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (value == null)
                {
                    yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be found from vault.");
                }
                else
                {
                    // The accepted target types are integer, 64-bit integer, floating, text and
                    // multiline text.
                    if (value.DataType != MFDataType.MFDatatypeInteger
                        && value.DataType != MFDataType.MFDatatypeInteger64
                        && value.DataType != MFDataType.MFDatatypeText
                        && value.DataType != MFDataType.MFDatatypeMultiLineText
                        && value.DataType != MFDataType.MFDatatypeFloating)
                        yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Property for Value",
                        "Period Length can be saved only for integer type properties.");
                }
            }

            if (CalculatedProperty.PeriodLength == null)
            {
                yield return new ValidationFinding(
                ValidationFindingType.Error,
                "PeriodLength",
                "Values inside PeriodLength section are empty");
                yield break;
            }

            if (CalculatedProperty.PeriodLength.StartDate == null)
            {
                yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.Start Date",
                "Start Date cannot be empty");
            }
            else
            {
                var startDate = PropertyDefCache.GetPropertyDef(CalculatedProperty.PeriodLength.StartDate);
                if (startDate == null)
                {
                    yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.Start Date",
                "Start Date -property cannot be found from vault.");
                }
                else
                {
                    if (startDate.DataType != MFDataType.MFDatatypeDate
                        && startDate.DataType != MFDataType.MFDatatypeTime
                        && startDate.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.Start Date",
                "Start Date needs to be date/time type property.");
                    }
                }
            }

            if (CalculatedProperty.PeriodLength.EndDate == null)
            {
                yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.End Date",
                "End Date cannot be empty");
            }
            else
            {
                var endDate = PropertyDefCache.GetPropertyDef(CalculatedProperty.PeriodLength.EndDate);
                if (endDate == null)
                {
                    yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.End Date",
                "End Date -property cannot be found from vault.");
                }
                else
                {
                    if (endDate.DataType != MFDataType.MFDatatypeDate
                        && endDate.DataType != MFDataType.MFDatatypeTime
                        && endDate.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Period Length.End Date",
                "End Date needs to be date/time type property.");
                    }
                }
            }
        }

        /// <summary>
        /// Skips the calculation when settings are missing; otherwise every failure inside the try
        /// ends with a cleared target.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || periodLength == null
                || periodLength.EndDate == null
                || periodLength.StartDate == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return;
            }

            try
            {
                // An empty date property gives a null value, and unboxing it to DateTime throws;
                // the catch below handles it.
                DateTime startDate = (DateTime)obj.GetProperty(periodLength.StartDate).Value.Value;
                DateTime endDate = (DateTime)obj.GetProperty(periodLength.EndDate).Value.Value;
                // End minus start, negative when the end is earlier. For example, start 08:00 and
                // end 20:00 the next day give 36 hours, which is 1.5 in days.
                TimeSpan result = endDate.Subtract(startDate);
                // Every branch of the switch overwrites this -1, including the default branch.
                double countedPeriod = -1;
                switch (periodLength.Unit)
                {
                    case "Day": countedPeriod = result.TotalDays; break;
                    case "Hour": countedPeriod = result.TotalHours; break;
                    case "Minute": countedPeriod = result.TotalMinutes; break;
                    case "Second": countedPeriod = result.TotalSeconds; break;
                    // A null or unknown unit counts in days.
                    default: countedPeriod = result.TotalDays; break;
                }

                if (periodLength.Modifier != null)
                {
                    // The modifier is added after the unit conversion, in that unit: 36 hours plus
                    // a modifier of 1 gives 37.
                    countedPeriod += periodLength.Modifier.Value;
                }

                // The fractional double is handed over with the target's data type, whatever that
                // type is.
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, countedPeriod);
            }
            catch (Exception e)
            {
                // The message assumes an empty date, but any exception in the block leads here and
                // clears the target.
                Logger.Error(e, $"StartDate or EndDate is empty and period cannot be counted.");
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, null);
            }

        }
    }
}
