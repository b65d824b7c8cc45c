/*
 * Turns lists of configured conditions into readable labels, validation findings and a pass or
 * fail verdict for an object version. CheckConditions walks the list in order and dispatches on
 * each ConditionType string to a private helper. Depending on the type, the helper matches search
 * conditions on the current or previous version, compares property values with the previous
 * version, evaluates an expression after placeholder expansion, matches a regex, or checks file
 * changes. It stops at the first failing condition, so the list behaves as a logical AND.
 * SetConditionNames needs the vault and the property definition cache given to the constructor,
 * and writes each label into the condition's Name, which ValidateConditions then uses in finding
 * references.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace PropertyCalculator
{
    public class ConditionFunctionality
    {
        /// <summary>
        /// Resolves property definition IDs to definitions, giving the names shown in the labels
        /// built by GetPropertyList and BasicConditionContent; the static checking methods never
        /// read it.
        /// </summary>
        private readonly PropertyDefCache propertyDefCache;
        private readonly ILogger logger;

        public ConditionFunctionality(PropertyDefCache propertyDefCache)
        {
            this.propertyDefCache = propertyDefCache;
            this.logger = LogManager.GetLogger(typeof(ConditionFunctionality));
        }

        /// <summary>
        /// Validate Condition list
        /// </summary>
        /// <param name="conds">Condition list</param>
        /// <param name="related_object">Does the class contain related object</param>
        public static IEnumerable<ValidationFinding> ValidateConditions(List<ConditionsConfig> conds, bool related_object = false)
        {
            // Only if conditions are given
            if ((conds != null) && (conds.Count > 0))
            {
                // Check Conditions
                foreach (ConditionsConfig cond in conds)
                {
                    // Each finding from the single-condition check is re-emitted with its
                    // reference prefixed by the condition's current label, giving for example
                    // "conditions.<label>.PropertyValues".
                    foreach (ValidationFinding finding in ValidateCondition(cond, related_object))
                    {
                        yield return new ValidationFinding(
                            finding.Type,
                            $"conditions.{cond.Name}.{finding.Reference}",
                            finding.Description);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the Name of each typed condition with a short label built from its settings;
        /// conditions with a null or empty ConditionType keep their existing Name. When required
        /// fields are null, the label holds only its type prefix.
        /// </summary>
        public void SetConditionNames(Vault vault, List<ConditionsConfig> conditions)
        {
            if ((conditions != null) && (conditions.Count > 0))
            {
                foreach (ConditionsConfig cond in conditions)
                {
                    if ((cond.ConditionType != null) && (cond.ConditionType != ""))
                    {
                        string name = "";

                        switch (cond.ConditionType)
                        {
                            case "Basic Conditions":
                                name += "Basic: ";
                                name += this.BasicConditionContent(vault, cond);
                                break;

                            case "Changed Propertyvalues":
                                // Any ValueChanged other than the exact "Propertyvalue Not
                                // Changed" text, including null, is labelled as a change.
                                if (cond.ValueChanged == "Propertyvalue Not Changed")
                                    name += "Not Changed PropValue: ";
                                else
                                    name += "Changed PropValue: ";
                                name += this.GetPropertyList(cond.PropertyValues);
                                break;

                            case "Conditions for Previous Object Version":
                                name += "Previous Version: ";
                                name += this.BasicConditionContent(vault, cond);
                                break;

                            case "Comparing to Main Object":
                                name += "Comparing to Main: ";
                                if (cond.FromMainObject == null || cond.FromRelatedObject == null || cond.ComparingOptions == null)
                                    break;
                                // The three parts are joined with no spaces, so related "5",
                                // operator ">" and main "3" give "Comparing to Main: 5>3", the
                                // same string form that CheckConditions evaluates after
                                // placeholder expansion.
                                name += cond.FromRelatedObject + cond.ComparingOptions + cond.FromMainObject;
                                break;

                            case "Advanced Conditions":
                                name += "Advanced: ";
                                if (cond.AdvancedConditions == null)
                                    break;
                                name += cond.AdvancedConditions;
                                break;

                            case "Match with RegExp":
                                name += "RegExp: ";
                                if (cond.Value == null || cond.RegExp == null)
                                    break;
                                // For value "abc", pattern "^a" and MatchRegExp "Do not Match with
                                // RegExp" the label becomes "RegExp: abc NOT LIKE ^a".
                                name += cond.Value;
                                if (cond.MatchRegExp == "Do not Match with RegExp")
                                    name += " NOT";
                                name += " LIKE ";
                                name += cond.RegExp;
                                break;

                            case "File Modified":
                                // Here the default is the reverse of the Changed Propertyvalues
                                // case: only the exact "Propertyvalue Changed" text gives
                                // "Changed: ", and null or any other text gives "Not Changed: ".
                                if (cond.ValueChanged == "Propertyvalue Changed")
                                    name += "Changed: ";
                                else
                                    name += "Not Changed: ";

                                name += cond.FileChangeType;
                                break;

                            default:
                                // Unrecognised types get only the prefix, while CheckConditions
                                // treats those same types as basic conditions.
                                name += "Custom: ";
                                break;
                        }
                        cond.Name = name;
                    }
                }
            }
        }

        /// <summary>
        /// Check if the start object fulfills the given conditions.
        /// </summary>
        /// <param name="errors">Did conditions raise error</param>
        /// <param name="obj">Start object</param>
        /// <param name="conds">Conditions</param>
        /// <param name="mainObj">Main object of relationship</param>
        public static bool CheckConditions(out bool errors, ObjVerEx obj, List<ConditionsConfig> conds, ObjVerEx mainObj = null)
        {
            ILogger _logger = LogManager.GetLogger(typeof(ConditionFunctionality));
            errors = false;
            // A null object, a null list or an empty list counts as fulfilled, with errors left
            // false.
            if (obj == null || conds == null || conds.Count < 1)
                return true; // No conditions

            // User condition given
            foreach (ConditionsConfig cond in conds)
            {
                // Conditions without a type are skipped and neither pass nor fail the check.
                if ((cond.ConditionType != null) && (cond.ConditionType != ""))
                {
                    // The first failing condition returns false at once, so later conditions are
                    // never evaluated.
                    switch (cond.ConditionType)
                    {
                        case "Basic Conditions":
                            if (!FulFillConditions(obj, cond.BasicConditions, cond.ReverseConditions)) // Basic Conditions
                                return false; // Not Fulfilled
                            break;

                        case "Changed Propertyvalues":
                            if (!ChangedPropertyvalues(obj, cond.PropertyValues, cond.ValueChanged)) // Check Changed Propertyvalues
                                return false; // Not Fulfilled
                            break;

                        case "Conditions for Previous Object Version":
                            if (!FulfillPreviousVersionConditions(obj, cond.BasicConditions, cond.ReverseConditions)) // Basic Conditions
                                return false; // Not Fulfilled
                            break;

                        case "Comparing to Main Object":
                            // The related value is expanded against obj and the main value against
                            // mainObj; a null or empty template on either side yields null and
                            // fails the condition without setting errors.
                            string related_val = ExpandPlaceholders(obj, cond.FromRelatedObject);
                            string operation = cond.ComparingOptions;
                            string main_val = ExpandPlaceholders(mainObj, cond.FromMainObject);
                            if (related_val == null || operation == null || main_val == null)
                                return false;

                            // The expression is built as related value, then operator, then main
                            // value, with no separators. For example, related "5", operator ">" and
                            // main "3" give "5>3".
                            if (!FulfillAdvancedConditions(out bool comparisonErrors, obj, related_val + operation + main_val))
                            {
                                // Only evaluation failures, not a plain false result, are reported
                                // through errors.
                                if (comparisonErrors)
                                    errors = true;
                                return false; // Not Fulfilled
                            }

                            break;

                        case "Advanced Conditions":
                            // Placeholders are replaced with the object's values first, so the
                            // text must still be valid DataTable expression syntax after
                            // expansion.
                            string condition = ExpandPlaceholders(obj, cond.AdvancedConditions);
                            if (condition == null)
                                return false;

                            if (!FulfillAdvancedConditions(out bool conditionErrors, obj, condition))
                            {
                                if (conditionErrors)
                                    errors = true;
                                return false; // Not Fulfilled
                            }
                            break;

                        case "Match with RegExp":
                            string val = ExpandPlaceholders(obj, cond.Value);
                            string regExp = ExpandPlaceholders(obj, cond.RegExp);
                            // Only a missing value fails quietly here; a null or empty pattern
                            // stays null, makes the Regex constructor throw, and the catch below
                            // reports it as an error.
                            if (val == null)
                                return false;

                            try
                            {
                                Regex r = new Regex(regExp);
                                // The match result and the MatchRegExp setting must agree: a match
                                // passes only when the setting is not "Do not Match with RegExp",
                                // and a miss passes only when it is. Value "abc" with pattern "^a"
                                // passes in match mode and fails in do-not-match mode.
                                if (!r.IsMatch(val))
                                {
                                    if (cond.MatchRegExp != "Do not Match with RegExp")
                                        return false;
                                }
                                else
                                {
                                    if (cond.MatchRegExp == "Do not Match with RegExp")
                                        return false;
                                }
                            }
                            catch (Exception e)
                            {
                                // Pattern parse errors and matching errors land here and count as
                                // both a failure and an error.
                                errors = true;
                                _logger.Error(e, $"Regular Expression cannot be checked. RegExp: {regExp} value: {val}");
                                return false;
                            }
                            break;

                        case "File Modified":
                            // A file condition without a change type fails instead of passing
                            // unchecked.
                            if (cond.FileChangeType == null)
                                return false;

                            // A file-change case that fails returns false; one that holds goes on
                            // to the next condition.
                            ObjVerChanges objChanges = new ObjVerChanges(obj);
                            switch (cond.FileChangeType)
                            {
                                case "Files Edited":
                                    bool editedFilesChanges = objChanges.HaveFilesChanged();
                                    // Each case fails when the detected change equals the wish for
                                    // no change: with "Propertyvalue Changed" and edited files,
                                    // true == false is false, so the condition holds; with
                                    // "Propertyvalue Not Changed" the same edit gives true == true
                                    // and fails.
                                    if (editedFilesChanges == (cond.ValueChanged == "Propertyvalue Not Changed"))
                                        return false;
                                    break;

                                case "File Added":
                                    bool addedFilesChanges = objChanges.HaveFilesBeenAdded();
                                    if (addedFilesChanges == (cond.ValueChanged == "Propertyvalue Not Changed"))
                                        return false;
                                    break;

                                case "File Removed":
                                    bool removedFilesChanges = objChanges.HaveFilesBeenRemoved();
                                    if (removedFilesChanges == (cond.ValueChanged == "Propertyvalue Not Changed"))
                                        return false;
                                    break;

                                case "Existing File Edited":
                                    bool filesChanges = objChanges.HaveExistingFilesChanged();
                                    if (filesChanges == (cond.ValueChanged == "Propertyvalue Not Changed"))
                                        return false;
                                    break;

                                case "File Renamed":
                                    bool renamedFiles = objChanges.HaveFilesBeenRenamed();
                                    if (renamedFiles == (cond.ValueChanged == "Propertyvalue Not Changed"))
                                        return false;
                                    break;

                                // An unrecognised change type passes without any check.
                                default:
                                    break;
                            }
                            break;

                        // Unrecognised type strings fall back to search-condition matching with
                        // BasicConditions and ReverseConditions.
                        default: // Basic Conditions
                            if (!FulFillConditions(obj, cond.BasicConditions, cond.ReverseConditions)) // Basic Conditions
                                return false; // Not Fulfilled
                            break;
                    }
                }
            }
            return true; // No False conditions => Fulfilled
        }

        /// <summary>
        /// Evaluates a finished expression string with DataTable.Compute and requires a boolean
        /// result. Any exception, including a non-boolean result failing the cast, is logged, sets
        /// errors and gives false. So "1+1" reports an error, while "2&gt;1" returns true.
        /// </summary>
        public static bool FulfillAdvancedConditions(out bool errors, ObjVerEx obj, string conditions)
        {
            ILogger _logger = LogManager.GetLogger(typeof(ConditionFunctionality));
            errors = false;
            // Operators that changes carriage system
            conditions = conditions.Replace(",", ".");
            try
            {
                DataTable tableForComputing = new DataTable();
                // The empty filter argument means the expression is evaluated on its own rather
                // than over table rows.
                if ((bool)tableForComputing.Compute(conditions, ""))
                {
                    return true; // Fulfilled
                }
                else
                {
                    return false; // Not Fulfilled
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Calculation failed {conditions}");
                errors = true;
                return false; // Not Fulfilled
            }
        }

        /// <summary>
        /// Checks the required settings for one condition's type; only Changed Propertyvalues and
        /// Comparing to Main Object have rules, and other types yield nothing. References are
        /// relative and get prefixed by ValidateConditions.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateCondition(ConditionsConfig cond, bool relatedObject)
        {
            // User condition given
            switch (cond.ConditionType)
            {
                case "Changed Propertyvalues":
                    if ((cond.PropertyValues == null) || (cond.PropertyValues.Count < 1))
                        yield return new ValidationFinding(ValidationFindingType.MissingData, "PropertyValues", "Propertyvalues should be selected");
                    break;

                case "Comparing to Main Object": // Needs to be the first related Object
                    // Flagged whenever relatedObject is false, which is the default value of that
                    // parameter.
                    if (!relatedObject)
                        yield return new ValidationFinding(ValidationFindingType.MissingData, "Condition Type", "Comparing to Main Object mode can only be used when there is related object to compare.");
                    break;
            }
        }

        /// <summary>
        /// Joins the names of the given properties with ", " and cuts off the trailing separator,
        /// so properties named "A" and "B" give "A, B". An empty list makes Substring get a
        /// negative length and throw, and that, a null list or a failed lookup all return an empty
        /// string.
        /// </summary>
        private string GetPropertyList(List<MFIdentifier> propertyValues)
        {
            try
            {
                string prop_val = "";
                foreach (MFIdentifier property in propertyValues)
                {
                    PropertyDef propertyDef = this.propertyDefCache.GetPropertyDef(property.ID);
                    prop_val += propertyDef.Name + ", ";
                }
                return prop_val.Substring(0, prop_val.Length - 2);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Convert basic condition text to readable one
        /// </summary>
        /// <param name="vault">Vault that is going to checked</param>
        /// <param name="condition">Basic Conditions</param>
        private string BasicConditionContent(Vault vault, ConditionsConfig condition)
        {
            // Describes each search condition as "name operator value; " text after converting the
            // stored conditions to API objects against the vault.
            if (condition.BasicConditions == null)
                return "No Conditions";

            string text = "";
            try
            {
                // Any failure in conversion or in a name lookup discards the partial text and
                // yields "Custom".
                foreach (SearchCondition cond in condition.BasicConditions.ToApiObject(vault))
                {
                    string operation = "";
                    // Operators without a symbol here show as "?".
                    switch (cond.ConditionType)
                    {
                        case MFConditionType.MFConditionTypeEqual:
                            operation = "=";
                            break;

                        case MFConditionType.MFConditionTypeContains:
                            operation = "contains";
                            break;

                        case MFConditionType.MFConditionTypeNotContains:
                            operation = "does not contain";
                            break;

                        case MFConditionType.MFConditionTypeGreaterThan:
                            operation = ">";
                            break;

                        case MFConditionType.MFConditionTypeGreaterThanOrEqual:
                            operation = ">=";
                            break;

                        case MFConditionType.MFConditionTypeLessThan:
                            operation = "<";
                            break;

                        case MFConditionType.MFConditionTypeLessThanOrEqual:
                            operation = "<=";
                            break;

                        case MFConditionType.MFConditionTypeNotEqual:
                            operation = "!=";
                            break;

                        default:
                            operation = "?";
                            break;
                    }

                    if (cond.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue) // Property Value Condition
                    {
                        // Propertydef name
                        PropertyDef propName = this.propertyDefCache.GetPropertyDef(cond.Expression.DataPropertyValuePropertyDef);

                        // Value
                        string propValue = "";
                        switch (cond.TypedValue.DataType)
                        {
                            case MFDataType.MFDatatypeMultiSelectLookup:
                            case MFDataType.MFDatatypeLookup:
                                // Lookup items are named through the value list that the property
                                // definition points to, each name preceded by a space. So one item
                                // "X" under property "P" with "=" gives "P =  X; " with two
                                // spaces.
                                foreach (Lookup listitem in cond.TypedValue.GetValueAsLookups())
                                {
                                    ValueListItem value = vault.ValueListItemOperations.GetValueListItemByID(propName.ValueList, listitem.Item);
                                    propValue += " " + value.Name;
                                }
                                break;

                            default:
                                // Other data types use the typed value's display text as is.
                                propValue = cond.TypedValue.DisplayValue;
                                break;
                        }

                        text += $"{propName.Name} {operation} {propValue}; ";
                    }
                    else if (cond.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue && cond.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID) // Obejcttype condition
                    {
                        string value = "";
                        // Object type conditions list the singular names of the object types they
                        // name.
                        foreach (Lookup listitem in cond.TypedValue.GetValueAsLookups())
                        {
                            // ObjectType
                            ObjType type = vault.ObjectTypeOperations.GetObjectType(listitem.Item);
                            value += " " + type.NameSingular;
                        }

                        text += $"ObjType {operation} {value}; ";
                    }
                    else // Custom condition
                    {
                        // An unsupported condition becomes "Custom" and ends the loop only if
                        // nothing was described before it; an unsupported condition after
                        // described ones is left out of the text.
                        if (text == "")
                        {
                            text = "Custom";
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                text = "Custom";
            }
            return text;
        }

        /// <summary>
        /// Returns true as soon as any listed property is in the wished state, so the list acts as
        /// an OR. With properties A and B, the wish "Propertyvalue Changed", A unchanged and B
        /// changed, the result is true. A null object or an empty list fails.
        /// </summary>
        private static bool ChangedPropertyvalues(ObjVerEx obj, List<MFIdentifier> propertyValues, string valueChanged)
        {
            // Vaultcheking
            if ((obj == null) || (propertyValues == null) || (propertyValues.Count < 1))
                return false;

            // Check if value has changed
            ObjVerEx prevVer = obj.PreviousVersion;
            // Any text other than exactly "Propertyvalue Not Changed", including null, means the
            // values should have changed.
            bool shouldBeChanged = true;
            if (valueChanged == "Propertyvalue Not Changed")
                shouldBeChanged = false;

            foreach (MFIdentifier property in propertyValues) // Loop though all property values
            {
                // Check if property changed
                bool changed = IsPropertyValueChanged(obj, prevVer, property);

                // Check Changed
                if ((changed && shouldBeChanged) || (!changed && !shouldBeChanged))
                    return true; // Changed
            }
            return false; // This property has not changed
        }

        /// <summary>
        /// Compares one property between two versions; without a previous version the old value
        /// stays null.
        /// </summary>
        private static bool IsPropertyValueChanged(ObjVerEx obj, ObjVerEx prevVer, MFIdentifier propertyValue)
        {
            PropertyValue oldState = null;
            if (prevVer != null)
                oldState = prevVer.GetProperty(propertyValue);
            PropertyValue newState = obj.GetProperty(propertyValue);

            if (oldState == null && newState == null) // Both version have no property value
                return false; // Nothing has changed.

            // Do comparison between old and new value; a property gone from the new version has changed.
            return !(newState?.IsEqual(oldState, EqualityCompareOptions.ConsiderEmptyAndNullTextAsEqual) ?? false);
        }

        /// <summary>
        /// A null or empty template returns null, which every caller treats as an unfulfilled
        /// condition.
        /// </summary>
        private static string ExpandPlaceholders(ObjVerEx obj, string advancedConditions)
        {
            if (advancedConditions == null || advancedConditions == "")
                return null; // Nothing to expand

            // Convert placeholders to corresponding values
            return obj.ExpandPlaceholderText(advancedConditions);
        }

        /// <summary>
        /// An object without a previous version fails this condition even when ReverseConditions is
        /// set, because the null check comes before any matching.
        /// </summary>
        private static bool FulfillPreviousVersionConditions(ObjVerEx obj, SearchConditionsJA basicConditions, bool shouldNotMatch)
        {
            // Vaultcheking
            if (obj == null || obj.PreviousVersion == null)
                return false;

            // Check Conditions
            return FulFillConditions(obj.PreviousVersion, basicConditions, shouldNotMatch);
        }

        /// <summary>
        /// Check fulfill conditions.
        /// </summary>
        /// <param name="obj">Found Object</param>
        /// <param name="cond">Conditions</param>
        private static bool FulFillConditions(ObjVerEx obj, SearchConditionsJA cond, bool shouldNotMatch)
        {
            // Check Basic condition
            if (cond == null) // Nulls are true
                return !shouldNotMatch;

            // Normal comparison
            if (shouldNotMatch) // No fulfilled conditions
                return !(cond.IsMatch(obj));

            // Fulfilled
            return cond.IsMatch(obj);
        }
    }
}
