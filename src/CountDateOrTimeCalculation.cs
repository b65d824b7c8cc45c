/*
 * Computes a date or time by starting from a base date property on the object and applying an
 * ordered list of adjustments, then writes the result into the target property. Each adjustment
 * supplies a number, either fixed or read from an integer property, plus a unit and a mode: add,
 * subtract, or replace one component. Validate checks the settings held by the base class's
 * CalculatedProperty, while Calculate works from the config object passed to the constructor. If
 * the base is empty, or an adjustment's property is invalid or empty, the target is cleared
 * instead of set.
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
    public class CountDateOrTimeCalculation : Calculation
    {
        /// <summary>
        /// Settings read by Calculate: base property, adjustment list and each adjustment's unit
        /// and mode.
        /// </summary>
        private readonly CountTimeOrDateCalculationConfig countDate;

        public CountDateOrTimeCalculation(CommonCalculationSettings calculationSettings, CountTimeOrDateCalculationConfig countDate) : base(calculationSettings)
        {
            this.countDate = countDate;
        }

        /// <summary>
        /// Yields findings lazily and stops at once if the whole section is missing. The target's
        /// type is checked only after the base property has passed its own type check. Adjustment
        /// entries are validated on their own afterwards.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.CountDate == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Count Time or Date",
                    "Values are not filled inside Cound Time or Date section.");
                yield break;
            }

            if (CalculatedProperty.CountDate.BaseDateOrTime == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "BaseDateOrTime",
                    "Property for Value cannot be empty");
            }
            else
            {
                var baseProp = PropertyDefCache.GetPropertyDef(CalculatedProperty.CountDate.BaseDateOrTime);
                if (baseProp.DataType != MFDataType.MFDatatypeDate
                    && baseProp.DataType != MFDataType.MFDatatypeTime
                    && baseProp.DataType != MFDataType.MFDatatypeTimestamp)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "BaseDateOrTime",
                        "BaseDateOrTime should be either time or date type property.");
                }
                else if (CalculatedProperty.SetValueTo == null)
                {
                    yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property for Value",
                    "Property for Value cannot be empty");
                }
                else
                {
                    var valueProp = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                    if (valueProp.DataType != MFDataType.MFDatatypeDate
                       && valueProp.DataType != MFDataType.MFDatatypeTime
                       && valueProp.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Property for Value",
                            "Property for value needs to be either date or time type property.");
                    }
                }
            }

            // Null entries are skipped here and in Calculate alike. Findings from each entry are
            // re-prefixed with "AddeDateOrTime." so their reference points into the adjustment
            // list.
            if (CalculatedProperty.CountDate.DatesAndTimes != null)
            {
                foreach (var add in CalculatedProperty.CountDate.DatesAndTimes)
                {
                    if (add == null)
                        continue;
                    foreach (var result in ValidateAddedDateTimes(add))
                    {
                        yield return new ValidationFinding(result.Type,
                            "AddeDateOrTime." + result.Reference,
                            result.Description);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the adjustment list once, folding every entry into the running timeOrDate, and
        /// writes that value or null to SetValueTo at the end.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || countDate == null
                || countDate.BaseDateOrTime == null
                || countDate.DatesAndTimes == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return;
            }

            // These two type checks only log; the calculation carries on after them.
            var baseProp = PropertyDefCache.GetPropertyDef(countDate.BaseDateOrTime);
            if (baseProp.DataType != MFDataType.MFDatatypeDate
                    && baseProp.DataType != MFDataType.MFDatatypeTime
                    && baseProp.DataType != MFDataType.MFDatatypeTimestamp)
            {
                Logger.Error($"Configurations are invalid. Base time or date have to be either time or date type.");
            }

            var valueProp = PropertyDefCache.GetPropertyDef(SetValueTo);
            if (valueProp.DataType != MFDataType.MFDatatypeDate
                   && valueProp.DataType != MFDataType.MFDatatypeTime
                   && valueProp.DataType != MFDataType.MFDatatypeTimestamp)
            {
                Logger.Error($"Configurations are invalid. Base time or date have to be same property type as 'Set value to'.");
            }

            // Set when an adjustment cannot be resolved; the target is then cleared rather than
            // given a partly adjusted value.
            var exitCalc = false;
            if (!obj.HasValue(countDate.BaseDateOrTime))
            {
                // An empty base clears the target.
                obj.SetProperty(SetValueTo, valueProp.DataType, null);
                return;
            }

            // The earlier HasValue check guarantees a value here; it is unboxed as a DateTime.
            var timeOrDate = (DateTime)obj.GetProperty(countDate.BaseDateOrTime).Value.Value;
            // Entries apply in list order, each to the previous result, so order changes the
            // outcome. For example, Set Day 31 then add 1 Month differs from adding 1 Month first
            // and then setting Day 31.
            foreach (var addTimeOrDate in countDate.DatesAndTimes)
            {
                if (exitCalc)
                    break;
                if (addTimeOrDate == null)
                    continue;
                // Any DataType other than "From Metadata", including null, takes FixedValue.
                var value = 0;
                if (addTimeOrDate.DataType == "From Metadata")
                {
                    if (addTimeOrDate.Property == null
                        || PropertyDefCache.GetPropertyDef(addTimeOrDate.Property).DataType != MFDataType.MFDatatypeInteger)
                    {
                        // A missing or non-integer source property stops the loop, and the target
                        // is cleared below.
                        Logger.Error($"Configurations are invalid. Only integer valued properties can be used to add time for base prperty.");
                        exitCalc = true;
                        break;
                    }
                    else
                    {
                        // An empty integer property is not treated as zero; it stops the
                        // calculation and clears the target.
                        if (!obj.HasValue(addTimeOrDate.Property))
                        {
                            exitCalc = true;
                            break;
                        }
                        value = (int)obj.GetProperty(addTimeOrDate.Property).Value.Value;
                    }
                }
                else
                {
                    value = addTimeOrDate.FixedValue;
                }

                // Decrease only negates the number: FixedValue 3 with unit Day and Decrease
                // becomes AddDays(-3). Any other mode, including null, adds the value as it is.
                if (addTimeOrDate.IncreaseDecrease != null
                    && addTimeOrDate.IncreaseDecrease == "Decrease")
                {
                    value = -value;
                }

                // Set replaces one component and keeps the others, but milliseconds are dropped
                // because this constructor stops at seconds. An out-of-range value, such as Month
                // 13 or Day 31 in a 30-day month, makes the DateTime constructor throw
                // ArgumentOutOfRangeException. There is no Set case for "Business Days", so that
                // combination leaves the value unchanged. The continue skips the adding switch
                // below.
                if (addTimeOrDate.IncreaseDecrease == "Set")
                {
                    switch (addTimeOrDate.Unit)
                    {
                        // it would be nicer to make enums in base module and handle using them in switc but this will not work after versioning
                        // processor should never use code from base module, do not trust user configs
                        case "Year": timeOrDate = new DateTime(value, timeOrDate.Month, timeOrDate.Day, timeOrDate.Hour, timeOrDate.Minute, timeOrDate.Second); break;
                        case "Month": timeOrDate = new DateTime(timeOrDate.Year, value, timeOrDate.Day, timeOrDate.Hour, timeOrDate.Minute, timeOrDate.Second); break;
                        case "Day": timeOrDate = new DateTime(timeOrDate.Year, timeOrDate.Month, value, timeOrDate.Hour, timeOrDate.Minute, timeOrDate.Second); break;
                        case "Hour": timeOrDate = new DateTime(timeOrDate.Year, timeOrDate.Month, timeOrDate.Day, value, timeOrDate.Minute, timeOrDate.Second); break;
                        case "Minute": timeOrDate = new DateTime(timeOrDate.Year, timeOrDate.Month, timeOrDate.Day, timeOrDate.Hour, value, timeOrDate.Second); break;
                        case "Second": timeOrDate = new DateTime(timeOrDate.Year, timeOrDate.Month, timeOrDate.Day, timeOrDate.Hour, timeOrDate.Minute, value); break;
                        default: break;
                    }
                    continue;
                }
                // Unit names are matched as exact strings, and an unknown unit leaves the value
                // unchanged. AddMonths clamps the day, so day 31 plus one month lands on the last
                // day of a 30-day month.
                switch (addTimeOrDate.Unit)
                {
                    case "Year": timeOrDate = timeOrDate.AddYears(value); break;
                    case "Month": timeOrDate = timeOrDate.AddMonths(value); break;
                    case "Day": timeOrDate = timeOrDate.AddDays(value); break;
                    case "Business Days": timeOrDate = AddBusinessDays(timeOrDate, value); break;
                    case "Hour": timeOrDate = timeOrDate.AddHours(value); break;
                    case "Minute": timeOrDate = timeOrDate.AddMinutes(value); break;
                    case "Second": timeOrDate = timeOrDate.AddSeconds(value); break;
                    default: break;
                }
            }

            // now when calculation is done let's check were we allowed to execute whole calculation.
            if (exitCalc)
            {
                // when all calculation was not done try to set properties values empty.
                obj.SetProperty(SetValueTo, valueProp.DataType, null);
            }
            else
            {
                // Written with the target's own data type.
                obj.SetProperty(SetValueTo, valueProp.DataType, timeOrDate);
            }
        }

        /// <summary>
        /// Reports a missing Unit and a missing DataType separately, so one entry can yield both.
        /// The integer-type check applies only to "From Metadata"; FixedValue is not checked.
        /// </summary>
        private IEnumerable<ValidationFinding> ValidateAddedDateTimes(AddDateOrTimeConfig dateOrTime)
        {
            if (dateOrTime.Unit == null)
            {
                yield return new ValidationFinding(
                ValidationFindingType.Error,
                "Unit",
                "Unit cannot be empty.");
            }
            if (dateOrTime.DataType == null)
            {
                yield return new ValidationFinding(
                                ValidationFindingType.Error,
                "DataType",
                "DataType cannot be empty.");
            }
            else if (dateOrTime.DataType == "From Metadata")
            {
                if (dateOrTime.Property == null)
                {
                    yield return new ValidationFinding(
                            ValidationFindingType.Error,
                    "Property",
                    "Property cannot be empty when DataType = From Metadata.");
                }
                else if (PropertyDefCache.GetPropertyDef(dateOrTime.Property).DataType != MFDataType.MFDatatypeInteger)
                {
                    yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Property",
                    "Selected Property should be integer type.");
                }
            }
        }

        /// <summary>
        /// Moves one calendar day at a time in the direction of days. The inner loop repeats the
        /// step until it leaves the weekend. Friday + 1 goes to Saturday and Sunday, then lands on
        /// Monday. Monday - 1 goes to Sunday and Saturday, then lands on Friday.
        /// </summary>
        private DateTime AddBusinessDays(DateTime current, int days)
        {
            // When days is 0 the sign is 0 and the loop never runs, so current is returned
            // unchanged even if it falls on a weekend.
            var sign = Math.Sign(days);
            var unsignedDays = Math.Abs(days);
            for (var i = 0; i < unsignedDays; i++)
            {
                do
                {
                    current = current.AddDays(sign);
                }
                while (current.DayOfWeek == DayOfWeek.Saturday ||
                    current.DayOfWeek == DayOfWeek.Sunday);
            }
            return current;
        }
    }
}
