/*
 * Converts between a text property and a date, time or timestamp property in either direction,
 * using an exact format string and an optional culture name. An optional time zone is applied
 * during the conversion. Validate checks only that a target is set and that the culture name
 * resolves. Calculate checks both property types for the chosen direction before it reads or
 * writes anything. An empty source clears the target. A failed parse clears the target, but a
 * failed format leaves it as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFilesAPI;
namespace PropertyCalculator
{
    public class DateConversionCalculation : Calculation
    {
        /// <summary>
        /// Holds the direction, format, culture name, time zone switch and zone id, and the source
        /// property.
        /// </summary>
        private readonly DateConversionCalculationConfig dateConversion;

        public DateConversionCalculation(CommonCalculationSettings calculationSettings, DateConversionCalculationConfig dateConversion) : base(calculationSettings)
        {
            this.dateConversion = dateConversion;
        }

        /// <summary>
        /// Property types are not checked here; Calculate checks them for the chosen direction and
        /// logs a mismatch.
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

            {
                // True only when the culture lookup throws.
                var languageIsInvalid = false;
                // The flag is needed because C# does not allow yield return inside a try block
                // that has a catch clause.
                try
                {
                    // An empty name is allowed, because Calculate then falls back to a default
                    // culture.
                    if (!string.IsNullOrEmpty(dateConversion.Language))
                        CultureInfo.GetCultureInfo(dateConversion.Language);
                }
                catch (CultureNotFoundException)
                {
                    languageIsInvalid = true;
                }

                if (languageIsInvalid)
                    yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Language",
                    "Provided Language is not a valid language option.");
            }
        }

        /// <summary>
        /// Gives up with a log entry when any required setting is missing. The ConversionType
        /// string then picks the direction.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null
                || SetValueTo == null
                || dateConversion == null
                || dateConversion.StringFormat == null
                || dateConversion.ValueFrom == null
                || dateConversion.ConversionType == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return;
            }
            var valueTo = PropertyDefCache.GetPropertyDef(SetValueTo);
            var valueFrom = PropertyDefCache.GetPropertyDef(dateConversion.ValueFrom);
            // Only the two exact strings below do anything; any other value writes nothing.
            switch (dateConversion.ConversionType)
            {
                // Save String as Date
                case "String to Date":
                    if (valueTo.DataType != MFDataType.MFDatatypeDate
                        && valueTo.DataType != MFDataType.MFDatatypeTime
                        && valueTo.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        Logger.Error($"String conversion to date cannot be done. Value can only be saved to date, time or timestamp type properties.");
                        return;
                    }

                    if (valueFrom.DataType != MFDataType.MFDatatypeMultiLineText
                        && valueFrom.DataType != MFDataType.MFDatatypeText)
                    {
                        Logger.Error($"String conversion to date cannot be done. Value can only be read from text or multiline text type properties.");
                        return;
                    }

                    var evalString = obj.GetPropertyText(valueFrom.ID);
                    // Empty text is treated as no date, and the target is cleared.
                    if (string.IsNullOrEmpty(evalString))
                    {
                        obj.SetProperty(valueTo.ID, valueTo.DataType, null);
                        return;
                    }
                    else
                    {
                        try
                        {
                            // The text must match StringFormat exactly; otherwise ParseExact
                            // throws FormatException, which the catch below handles. Without a
                            // Language the invariant culture is used.
                            DateTime parsedValue = DateTime.ParseExact(
                                evalString,
                                dateConversion.StringFormat,
                                string.IsNullOrEmpty(dateConversion.Language)
                                    ? CultureInfo.InvariantCulture
                                    : new CultureInfo(dateConversion.Language));
                            // The parsed text is read as a time in TextTimezone and stored as UTC.
                            // An unknown zone id throws, and that lands in the same catch.
                            if (dateConversion.SetTimezone)
                            {
                                parsedValue = TimeZoneInfo.ConvertTime(parsedValue,
                                    TimeZoneInfo.FindSystemTimeZoneById(dateConversion.TextTimezone),
                                    TimeZoneInfo.Utc);
                            }
                            obj.SetProperty(valueTo.ID, valueTo.DataType, parsedValue);
                        }
                        catch (Exception ex)
                        {
                            // Any failure in parsing or zone lookup clears the target and logs the
                            // object's type and ID.
                            Logger.Error(ex,
                                $"{valueFrom.Name} cannot be converted to Date. ObjType: {obj.Type} ID: {obj.ID}");
                            obj.SetProperty(valueTo.ID, valueTo.DataType, null);
                        }
                    }
                    break;
                // Save Date as String
                case "Date to String":
                    if (valueTo.DataType != MFDataType.MFDatatypeMultiLineText && valueTo.DataType != MFDataType.MFDatatypeText)
                    {
                        Logger.Error($"Date conversion to string cannot be done. Value can only be saved to text or multiline text type properties.");
                        return;
                    }

                    if (valueFrom.DataType != MFDataType.MFDatatypeDate
                        && valueFrom.DataType != MFDataType.MFDatatypeTime
                        && valueFrom.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        Logger.Error($"Date conversion to string cannot be done. Value can only be read from date, time or timestamp type properties.");
                        return;
                    }

                    // A null result means the source has no value, and that clears the target.
                    var value = obj.GetPropertyAsDateTime(valueFrom.ID);
                    if (value != null)
                    {
                        try
                        {
                            DateTime evalValue = value.Value;
                            // This is the reverse of the parse branch: the stored value is treated
                            // as UTC and shifted into TextTimezone before formatting.
                            if (dateConversion.SetTimezone)
                            {
                                evalValue = TimeZoneInfo.ConvertTime(evalValue,
                                    TimeZoneInfo.Utc,
                                    TimeZoneInfo.FindSystemTimeZoneById(dateConversion.TextTimezone));
                            }
                            // Without a Language, ToString(format) uses the current thread
                            // culture, not the invariant one used when parsing.
                            string convertedValue = string.IsNullOrEmpty(dateConversion.Language)
                                    ? evalValue.ToString(dateConversion.StringFormat)
                                    : evalValue.ToString(dateConversion.StringFormat, new CultureInfo(dateConversion.Language));
                            obj.SetProperty(valueTo.ID, valueTo.DataType, convertedValue);
                        }
                        catch (Exception ex)
                        {
                            // Unlike the parse branch, a failure here only logs, and the target
                            // keeps its previous value.
                            Logger.Error(ex,
                                $"{valueFrom.Name} cannot be converted to String. ObjType: {obj.Type} ID: {obj.ID}");
                        }
                    }
                    else
                    {
                        obj.SetProperty(valueTo.ID, valueTo.DataType, null);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
