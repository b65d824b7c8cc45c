/*
 * Fills a lookup or multi-select lookup property with objects found by vault searches. Calculate
 * may first clear the property. It then runs one search for each combination of split-value
 * conditions from GetListSearchCombinations, or a single search when there are none. FindObjects
 * adds the object type, the deleted-object filter and the non-split property conditions to each
 * search. AddLookups merges all results into the property and skips IDs that are already present.
 * Validate checks that the target is a lookup over a real object type.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public class SearchObjectCalculation : Calculation
    {
        private readonly SearchObjectsCalculationConfig searchObjects;

        public SearchObjectCalculation(CommonCalculationSettings calculationSettings, SearchObjectsCalculationConfig searchObjects)
            : base(calculationSettings)
        {
            // A missing config is replaced by defaults, so later reads of its settings don't hit
            // null.
            if (searchObjects == null)
            {
                searchObjects = new SearchObjectsCalculationConfig();
            }
            this.searchObjects = searchObjects;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", $"Property for Value cannot be empty.");
            }
            else
            {
                PropertyDef propertyDef = this.PropertyDefCache.GetPropertyDef(this.CalculatedProperty.SetValueTo);
                if (propertyDef.DataType != MFDataType.MFDatatypeLookup && propertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", $"Property for Value should be lookup or multiselect lookup.");
                }
                else
                {
                    // The lookup's ValueList is read as an object type; RealObjectType is false
                    // for plain value lists, which are reported as unsupported.
                    ObjType objType = Vault.ObjectTypeOperations.GetObjectType(propertyDef.ValueList);

                    if (!objType.RealObjectType)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", $"Property for Value have to list objects. Valuelist items are not supported.");
                    }
                }
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            PropertyDef propertyDef = this.PropertyDefCache.GetPropertyDef(this.SetValueTo);
            // Only lookup types can hold search results; any other target logs an error and leaves
            // the object untouched.
            if (obj == null || SetValueTo == null || (propertyDef.DataType != MFDataType.MFDatatypeLookup && propertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup))
            {
                Logger.Error($"Search results can only be set to Lookup type property.");
                return;
            }
            // Without KeepPreviousContent the property is cleared first, so the search results
            // replace the old value instead of adding to it. A target not yet on the object starts empty.
            if (!searchObjects.KeepPreviousContent || !obj.HasProperty(SetValueTo))
            {
                obj.SetProperty(SetValueTo, propertyDef.DataType, null);
            }

            SearchFunctionality searchFunctionality = new SearchFunctionality(this.PropertyDefCache);
            List<ObjectVersion> versions = new List<ObjectVersion>();


            // Each element is one full set of split conditions to search with; null means no
            // property condition asks for splitting.
            IEnumerable<IEnumerable<SearchCondition>> listsSplitByDelimiter = this.GetListSearchCombinations(searchFunctionality, obj);

            if (listsSplitByDelimiter != null)
            {
                foreach (IEnumerable<SearchCondition> propertyConditions in listsSplitByDelimiter)
                {
                    SearchConditions searchConditions = new SearchConditionsClass();
                    foreach (SearchCondition condition in propertyConditions)
                    {
                        // Index -1 appends the condition to the collection.
                        searchConditions.Add(-1, condition);
                    }
                    // Results of all combinations are concatenated; objects found by more than one
                    // search are deduplicated later in AddLookups.
                    versions.AddRange(FindObjects(searchConditions, searchFunctionality, obj, propertyDef.ValueList));
                }
            }
            else
            {
                // With no split conditions, one search runs with only the filters FindObjects
                // adds.
                SearchConditions conditions = new SearchConditionsClass();
                versions.AddRange(FindObjects(conditions, searchFunctionality, obj, propertyDef.ValueList));
            }

            // When nothing is found, the property keeps what the clearing step left: empty, or its
            // previous content.
            if (versions.Count > 0)
            {
                AddLookups(obj, SetValueTo, versions);
            }
        }

        private List<ObjectVersion> FindObjects(SearchConditions conditions, SearchFunctionality searchFunctionality, ObjVerEx obj, MFIdentifier valueList)
        {
            // Seeding the builder with the given conditions makes the current combination part of
            // the search.
            MFSearchBuilder searchBuilder = new MFSearchBuilder(obj.Vault, conditions);

            // Limits results to objects of the type the target lookup lists.
            searchBuilder.ObjType(valueList);

            // Null and false both exclude deleted objects; only true lets them through.
            if (searchObjects.IncludeDeletedObjects != true)
            {
                searchBuilder.Deleted(false);
            }

            // Non-split conditions go into every search, while split ones arrive through
            // conditions. A null result from CreatePropertyCondition is skipped, so that condition
            // then filters nothing.
            searchObjects.PropertyConditions
                ?.FindAll(propertyCondition => !propertyCondition.ShouldBeSplitIntoMultipleValues())
                .ForEach(propertyCondition =>
                {
                    SearchCondition searchCondition = searchFunctionality.CreatePropertyCondition(propertyCondition, obj);
                    if (searchCondition != null)
                    {
                        searchBuilder.Conditions.Add(-1, searchCondition);
                    }
                });

            // The cap applies to each search separately: two combinations with MaxNumberOfResults
            // 10 can yield up to 20 versions before deduplication.
            return searchBuilder.Find(maxResults: searchObjects.MaxNumberOfResults).Cast<ObjectVersion>().ToList();
        }

        private IEnumerable<IEnumerable<SearchCondition>> GetListSearchCombinations(SearchFunctionality searchFunctionality, ObjVerEx obj)
        {
            List<List<SearchCondition>> conditions = new List<List<SearchCondition>>();

            // Each splitting condition becomes one list of alternative conditions, built from its
            // value and delimiter.
            searchObjects.PropertyConditions
                ?.FindAll(propertyCondition => propertyCondition.ShouldBeSplitIntoMultipleValues())
                .ForEach(pc => conditions.Add(searchFunctionality.CreatePropertyConditionsForList(pc.SetValueTo, pc.Value,pc.Delimiter, obj)));

            // Null, not an empty sequence, tells Calculate to run the single unsplit search.
            if (conditions.Count == 0) { return null; }

            // Picks one condition from each list per combination: lists [A1,A2] and [B1] give
            // [A1,B1] and [A2,B1], and each is searched separately.
            return conditions.CrossProduct();
        }

        private static void AddLookups(ObjVerEx obj, MFIdentifier setValueTo, List<ObjectVersion> versions)
        {
            PropertyValue propLookups = obj.GetProperty(setValueTo);
            Lookups lookups = propLookups.Value.GetValueAsLookups();
            foreach (ObjectVersion ov in versions)
            {
                // Index -1 means the object isn't in the lookups yet, so each object is added once
                // even when several searches found it.
                if (lookups.GetLookupIndexByItem(ov.ObjVer.ID) == -1)
                {
                    Lookup lu = new LookupClass()
                    {
                        Item = ov.ObjVer.ID,
                        ObjectType = ov.ObjVer.Type
                    };
                    lookups.Add(-1, lu);
                }
            }
            // The changed lookups are stored back into the property value, which is then set on
            // the object.
            propLookups.Value.SetValue(propLookups.Value.DataType, lookups);
            obj.SetProperty(propLookups);
        }
    }
}
