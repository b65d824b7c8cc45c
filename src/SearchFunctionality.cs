/*
 * Builds M-Files search conditions from configured property conditions and works out which classes
 * a configured group can cover. CreatePropertyCondition picks a builder by value type: a constant
 * typed value, a placeholder expression expanded against the current object, or a lookup pointing
 * at the current object itself. Every builder ends in CreateSearchCondition or
 * CreateSearchConditionLU, which produce an equality test on one property. The instance methods
 * rely on the PropertyDefCache given to the constructor for property data types. The class-finding
 * methods are static and read the cached list of all classes.
 */
using MFilesAPI;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFiles.VAF.MultiserverMode;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Core;
using MFilesAPI.Extensions;
using PropertyCalculator.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Placeholders;

namespace PropertyCalculator
{
    public class SearchFunctionality
    {
        /// <summary>
        /// Supplies each property's data type, which decides how a value is turned into a
        /// condition.
        /// </summary>
        private readonly PropertyDefCache propertyDefCache;
        private readonly ILogger logger;

        public SearchFunctionality(PropertyDefCache propertyDefCache)
        {
            this.propertyDefCache = propertyDefCache;
            this.logger = LogManager.GetLogger(typeof(SearchFunctionality));
        }

        #region Search Condition Management
        /// <summary>
        /// The value is a multi-select lookup set, and this builder is used for both lookup and
        /// multi-select lookup properties.
        /// </summary>
        public static SearchCondition CreateSearchConditionLU(MFIdentifier setValueTo, Lookups lups)
        {
            var condition = new SearchCondition() { ConditionType = MFConditionType.MFConditionTypeEqual };
            condition.TypedValue.SetValueToMultiSelectLookup(lups);
            condition.Expression.SetPropertyValueExpression((int)setValueTo, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            return condition;
        }

        /// <summary>
        /// A custom group's classes come from its conditions; otherwise the group's single class is
        /// returned in a list, and null means no class is set or the vault returned none.
        /// </summary>
        public static List<ObjectClass> FindPossibleClasses(Vault vault, ClassWithCalculatedProperties group)
        {
            if (group.CustomGroup)
                return FindPossibleClassesConditionJA(vault, group.GroupConditions);

            else if (group.Class == null)
                return null;

            var objClass = vault.ClassOperations.GetObjectClass(group.Class.ID);

            if (objClass == null)
                return null;

            else
                return new List<ObjectClass>() { objClass };
        }
        
        /// <summary>
        /// Narrows the cached list of all classes using only object type status conditions and
        /// class property conditions; every other condition is ignored, so the result can
        /// include classes the full search would never match. A null condition set returns every
        /// class.
        /// </summary>
        public static List<ObjectClass> FindPossibleClassesConditionJA(Vault vault, SearchConditionsJA searchCond)
        {
            var classes = VaultApplication.allClasses.Value;

            if (searchCond == null)
                return classes;
            
            // Conditions are converted to API objects once so their expression type and data can
            // be inspected.
            var searches = searchCond.ToApiObject(vault).Cast<SearchCondition>().ToList();
            var statusConditions = searches.Where(x => x.Expression.Type == MFExpressionType.MFExpressionTypeStatusValue).Where(y => y.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectTypeID).ToList();
            // The built-in class property holds the class ID, so these conditions filter by class ID.
            var classConditions = searches.Where(x => x.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue).Where(y => y.Expression.DataPropertyValuePropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).ToList();
            
            // Each condition narrows the list further, so several conditions combine as an
            // intersection. For example, with classes of object types 0 and 9, an equal condition
            // on {0} keeps only the type 0 classes, and a later not-equal on a class ID removes
            // that class too. Filtering builds new lists, so the cached list is not changed here.
            if (statusConditions != null && statusConditions.Count > 0)
            {
                foreach (var condition in statusConditions)
                {
                    // Equal and Contains keep classes whose object type is in the lookup set,
                    // while NotEqual and DoesNotContain drop them; any other operator leaves the
                    // list as it is.
                    if (condition.ConditionType == MFConditionType.MFConditionTypeEqual || condition.ConditionType == MFConditionType.MFConditionTypeContains)
                    {
                        var objtypes = condition.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(x => x.Item).ToList();
                        classes = classes.Where(x => objtypes.Contains(x.ObjectType)).ToList();
                    }
                    else if (condition.ConditionType == MFConditionType.MFConditionTypeNotEqual || condition.ConditionType == MFConditionType.MFConditionTypeDoesNotContain)
                    {
                        var objtypes = condition.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(x => x.Item).ToList();
                        classes = classes.Where(x => !objtypes.Contains(x.ObjectType)).ToList();
                    }
                }
            }
            if (classConditions != null && classConditions.Count > 0)
            {
                foreach (var condition in classConditions)
                {
                    // The same rule applied to class IDs.
                    if (condition.ConditionType == MFConditionType.MFConditionTypeEqual || condition.ConditionType == MFConditionType.MFConditionTypeContains)
                    {
                        var classs = condition.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(x => x.Item).ToList();
                        classes = classes.Where(x => classs.Contains(x.ID)).ToList();
                    }
                    else if (condition.ConditionType == MFConditionType.MFConditionTypeNotEqual || condition.ConditionType == MFConditionType.MFConditionTypeDoesNotContain)
                    {
                        var classs = condition.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(x => x.Item).ToList();
                        classes = classes.Where(x => !classs.Contains(x.ID)).ToList();
                    }
                }
            }

            return classes;
        }

        /// <summary>
        /// A missing condition or target property yields null, as does any value type other than
        /// the three handled below. The target's definition comes from the cache.
        /// </summary>
        public SearchCondition CreatePropertyCondition(PropertyCondition propertyCondition, ObjVerEx obj)
        {
            if (propertyCondition == null || propertyCondition.SetValueTo == null)
                return null;

            var propertydef = propertyDefCache.GetPropertyDef((int)propertyCondition.SetValueTo);

            switch (propertyCondition.ValueType)
            {
                case "Constant":
                    return GetStaticSearchCondition(propertydef, obj, propertyCondition.StaticValue);
                case "Dynamic":
                    return GetDynamicSearchCondition(propertydef, propertyCondition.Value, obj);
                case "PointToCurrentObject":
                    return GetPointerToCurrentObjSearchCondition(propertydef, obj);
                default:
                    return null;

            }
        }
        
        public List<SearchCondition> CreatePropertyConditionsForList(MFIdentifier property, string value, string separator, ObjVerEx obj)
        {
            var searchConditions = new List<SearchCondition>();
            PropertyDef propertydef = propertyDefCache.GetPropertyDef((int) property);
            // The expanded text is split on the separator with empty pieces dropped, and each
            // piece becomes its own equality condition; for example "A;;B" with separator ";"
            // gives conditions for "A" and "B".
            var parts = obj.ExpandPlaceholders(value, CreatePlaceholderTemplateSettings()).Text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).ToList();
            parts.ForEach(v => {
                // Only text and number properties produce conditions, so any other type yields an
                // empty list.
                switch (propertydef.DataType)
                {
                    case MFDataType.MFDatatypeMultiLineText:
                    case MFDataType.MFDatatypeText:
                    case MFDataType.MFDatatypeInteger:
                    case MFDataType.MFDatatypeFloating:
                    case MFDataType.MFDatatypeInteger64:
                        searchConditions.Add(CreateSearchCondition(propertydef.ID, propertydef.DataType, v));
                        break;
                }
            });
            return searchConditions;
        }

        private static SearchCondition GetPointerToCurrentObjSearchCondition(PropertyDef propertydef, ObjVerEx obj)
        {
            // Matches objects whose property points at the current object, identified by its type
            // and ID.
            var lookup = new Lookup() { ObjectType = obj.Type, Item = obj.ID };
            var lookups = new Lookups() { { -1, lookup } };
            return CreateSearchConditionLU(propertydef.ID, lookups);
        }

        private PlaceholderTemplateSettings CreatePlaceholderTemplateSettings()
        {
            // Missing placeholder values are hidden, and numbers expand without digit grouping, so
            // 1234 stays "1234" and can be set as an integer search value.
            return new PlaceholderTemplateSettings()
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = CommandProviders.GetDefaultProviders()
            };
        }
        
        private SearchCondition GetDynamicSearchCondition(PropertyDef property, string value, ObjVerEx obj)            
        {
            var placeholderTemplateSettings = CreatePlaceholderTemplateSettings();
            var expanded = obj.ExpandPlaceholders(value, placeholderTemplateSettings);

            // Text and number types pass the expanded text straight on, leaving conversion to
            // SetValue.
            switch (property.DataType)
            {
                case MFDataType.MFDatatypeMultiLineText:
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeFloating:
                case MFDataType.MFDatatypeInteger64:
                    return CreateSearchCondition(property.ID, property.DataType, expanded.Text);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    try
                    {
                        // Only the first expanded date is used; with none, the condition tests for
                        // an empty value. A failure is logged and falls through to a null result.
                        var dates = expanded.GetExpandedValues<DateTime>().ToList();
                        if (dates.Count == 0)
                            return CreateSearchCondition(property.ID, property.DataType, null);
                        foreach (DateTime dat in dates)
                        {
                            return CreateSearchCondition(property.ID, property.DataType, dat);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"SearchCondition is invalid.");
                    }
                    break;
                case MFDataType.MFDatatypeBoolean:
                    try
                    {
                        var bools = expanded.GetExpandedValues<bool>().ToList();
                        // When the expansion yields no boolean, the expanded text is evaluated as
                        // an advanced condition and its outcome becomes the value; otherwise only
                        // the first boolean is used.
                        if (bools.Count < 1)
                        {
                            var fulfilled = ConditionFunctionality.FulfillAdvancedConditions(out _, obj, expanded.Text);
                            return CreateSearchCondition(property.ID, property.DataType, fulfilled);
                        }
                        foreach (bool b in bools)
                        {
                            return CreateSearchCondition(property.ID, property.DataType, b);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"SearchCondition cannot be set.");
                        return null;
                    }
                    break;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // Lookups are reduced to one per item ID, keeping the first of each, before
                    // being wrapped in a Lookups collection.
                    var lups = obj.ExpandPlaceholders(value, placeholderTemplateSettings)
                        .GetExpandedValues<Lookup>()
                        .GroupBy(l => l.Item)
                        .Select(g => g.First());

                    var lookups = new Lookups();
                    lookups.AddRange(lups);

                    return CreateSearchConditionLU(property.ID, lookups);
                // Other data types give no condition, and the method returns null.
                default:
                    break;
            }

            return null;
        }

        private SearchCondition GetStaticSearchCondition(PropertyDef property, ObjVerEx obj, TypedValueSetter staticValue)
        {
            if (obj == null || property == null || staticValue == null)
            {
                logger.Error($"Configurations are invalid. Some value is missing. Check errors in configuration page.");
                return null;
            }

            // Only SetTo mode with a value builds a real condition; any other mode falls through
            // to a condition testing for an empty value.
            if (staticValue.Mode == TypedValueSettingMode.SetTo && staticValue.TypedValue != null)
            {
                var typedValue = staticValue.TypedValue.ToApiObject(obj.Vault);
                var propValue = new PropertyValue();

                if (staticValue.TypedValue != null)
                {
                    // Lookup types keep the configured lookup set; other types pass the raw value,
                    // which SetValue converts to the property's data type.
                    if (property.DataType == MFDataType.MFDatatypeMultiSelectLookup || property.DataType == MFDataType.MFDatatypeLookup)
                    {
                        var lookups = typedValue.GetValueAsLookups();
                        return CreateSearchConditionLU(property.ID, lookups);

                    }
                    else
                    {
                        propValue.TypedValue.SetValue(property.DataType, typedValue.Value);
                        propValue.PropertyDef = property.ID;
                        return CreateSearchCondition(property.ID, property.DataType, typedValue.Value);
                    }
                }


            }
            return CreateSearchCondition(property.ID, property.DataType, null);
        }

        /// <summary>
        /// Each condition built here is an equality test on the property with no parent-child
        /// behavior.
        /// </summary>
        private static SearchCondition CreateSearchCondition(MFIdentifier setValueTo, MFDataType datatype, object value)
        {
            var condition = new SearchCondition() { ConditionType = MFConditionType.MFConditionTypeEqual };
            condition.TypedValue.SetValue(datatype, value);
            condition.Expression.SetPropertyValueExpression((int)setValueTo, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            return condition;
        }
        #endregion

    }
}
