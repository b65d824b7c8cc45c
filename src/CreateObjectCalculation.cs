/*
 * Creates vault objects from a create-object configuration and can link the new objects back to
 * the object being calculated. Validate checks the configuration against the vault and yields
 * findings. Calculate either queues a background task or does the work itself. The work makes new
 * objects of the configured type or copies of source objects, one per combination of lookup values
 * when that option is on, and skips creation when a duplicate search finds a match. The
 * constructor's configuration, keep-previous flag and optional background job are shared by every
 * method, and the job's presence decides which path runs.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFiles.VAF.Extensions;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration.JsonAdaptor;

namespace PropertyCalculator
{
    /// <summary>
    /// CreateObjectCalculation which is used to create new objects
    /// </summary>
    public class CreateObjectCalculation : Calculation
    {
        /// <summary>
        /// Sentinel returned by FindObjectClass and IsObjectClass when no configured condition
        /// targets the built-in Class property.
        /// </summary>
        private const int UnlinkedExpressionObjectClassID = -1;
        /// <summary>
        /// Sentinel for a Class condition whose value type is not Constant, so the class cannot be
        /// known until the condition is evaluated.
        /// </summary>
        private const int NonConstantExpressionObjectClassID = -2;

        /// <summary>
        /// Configuration read by Validate and Calculate; the private helpers also receive it as a
        /// parameter.
        /// </summary>
        private readonly CreateObjectsCalculationConfig createObjectConfs;
        /// <summary>
        /// When true, Calculate keeps the lookups already in SetValueTo and appends the new
        /// objects. Because the target can then hold several values, a single-select target is
        /// rejected.
        /// </summary>
        private readonly bool keepPreviousContent;
        /// <summary>
        /// Null on the normal calculation path. When set, Calculate does the work instead of
        /// launching a task, reports progress to the job, and skips writing the new objects to
        /// SetValueTo.
        /// </summary>
        private readonly ITaskProcessingJob<CreateObjectTaskDirective> backgroundJob;

        public CreateObjectCalculation(
            CommonCalculationSettings calculationSettings, 
            CreateObjectsCalculationConfig createObjectConfs,
            bool keepPreviousContent,
            ITaskProcessingJob<CreateObjectTaskDirective> backgroundJob = null) : base(calculationSettings)
        {
            this.createObjectConfs = createObjectConfs;
            this.keepPreviousContent = keepPreviousContent;
            this.backgroundJob = backgroundJob;
        }

        /// <summary>
        /// Runs configuration validations for Create Object
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<ValidationFinding> Validate()
        {
            // A missing configuration yields one error and ends validation, because every later
            // check reads it.
            if (this.createObjectConfs == null)
            {
                yield return new ValidationFinding(
                        ValidationFindingType.Error,
                                "Create Object",
                                "Configurations are not set up.");
                yield break;
            }
                       

            if (this.createObjectConfs.CreateOnlyIfDoesNotExist)
            {
                // Duplicate detection also works when only value combinations are given and a
                // separate object is made for each, because ObjectExist searches on the combination
                // values too. That is why either list is enough.
                if ((this.createObjectConfs.ConditionsForDuplicateDetection == null || this.createObjectConfs.ConditionsForDuplicateDetection.Count < 1) &&
                   (!this.createObjectConfs.SeparateObjectForEachValueCombination || this.createObjectConfs.ValueCombinationsForSeparateObjects == null || this.createObjectConfs.ValueCombinationsForSeparateObjects.Count < 1))
                {
                    // yield break ends validation here, so later findings are not reported until
                    // this one is resolved.
                    yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Create Object",
                            "Create Only If Does Not Exist is set to true, but Conditions For Duplicate Detection is not defined.");
                    yield break;
                }
            }

            if (this.createObjectConfs.SeparateObjectForEachValueCombination)
            {
                // With no combinations defined, Calculate's separate-object branch creates nothing
                // at all, so this is reported as an error.
                if (this.createObjectConfs.ValueCombinationsForSeparateObjects == null || this.createObjectConfs.ValueCombinationsForSeparateObjects.Count < 1)
                {
                    yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Create Object",
                            "Separate Object For Each Value Combination is selected, but values for Value Combinations for Separate Objects are not defined.");
                    yield break;
                }
            }

            // These checks mirror the ones Calculate repeats before writing to SetValueTo. The
            // else-if chain reports only the first one that applies.
            if (this.SetValueTo != null)
            {
                PropertyDef setValuesPropDef = this.PropertyDefCache.GetPropertyDef(this.SetValueTo);

                // Calculate skips the write-back whenever it runs inside a background job, so a
                // lookup target cannot be combined with background creation.
                if (this.createObjectConfs.CreateInBackground)
                {
                    yield return new ValidationFinding(
                              ValidationFindingType.Error,
                              "Create Object",
                              "New objects cannot be added to lookup, when background operation is used. " +
                              "Please clear setValueTo or set CreateInBackground to 'No'");
                }
                else if (setValuesPropDef == null)
                {
                    yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Create Object",
                                "SetValueTo property is not found from vault.");
                }
                else if (setValuesPropDef.DataType != MFDataType.MFDatatypeMultiSelectLookup && setValuesPropDef.DataType != MFDataType.MFDatatypeLookup)
                {
                    yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Create Object",
                                "SetValueTo property should be lookup type.");
                }
                else if(!this.createObjectConfs.CreateAsCopy &&  this.createObjectConfs.ObjectType != null && (int)this.createObjectConfs.ObjectType != setValuesPropDef.ValueList)
                {
                    yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Create Object",
                                "SetValueTo lists wrong type of objects.");
                }
                else if(setValuesPropDef.DataType == MFDataType.MFDatatypeLookup)
                {
                    // A single-select lookup can hold one value, but separate objects or kept
                    // previous values can produce more than one.
                    if(this.createObjectConfs.SeparateObjectForEachValueCombination || this.keepPreviousContent)
                    {
                        yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Create Object",
                                "SetValueTo property is single select, but there might be more than 1 values to list.");
                    }
                }
            }

            // Result is NonConstantExpressionObjectClassID, UnlinkedExpressionObjectClassID or the
            // class ID taken from a constant Class condition.
            int objClassId = FindObjectClass(this.createObjectConfs);

            // Only a suggestion, because the mandatory-property check below needs a known class
            // and is skipped in this case.
            if (objClassId == NonConstantExpressionObjectClassID)
            {
                yield return new ValidationFinding(
                            ValidationFindingType.Suggestion,
                            "Create Object",
                            "Class is not set by constant value. This might cause troubles since different classes have different mandatory properties.");
            }
            else if (!this.createObjectConfs.CreateAsCopy && objClassId == UnlinkedExpressionObjectClassID)
            {
                yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Create Object",
                            "Class is not set. Please add Class to list of properties.");
            }
            else if (!this.createObjectConfs.CreateAsCopy)
            {
                // Starts from the class's required properties as defined in the vault.
                var requiredProperties = Vault.ClassOperations
                    .GetObjectClass(objClassId)
                    .AssociatedPropertyDefs
                    .Cast<AssociatedPropertyDef>()
                    .Where(x => x.Required).ToList();

                // Removes required properties the configuration sets, then those that a configured
                // calculation for this class could fill.
                var notDefinedProperties = NotDefinedProperties(requiredProperties, this.createObjectConfs);
                List<PropertyDef> requiredPropDefs = PropertiesWithoutCalculatedValues(Vault, objClassId, notDefinedProperties).Select(x => this.PropertyDefCache.GetPropertyDef(x.PropertyDef)).ToList();
                // Built-in properties are left out because the vault fills them, except the name or
                // title, which is still reported.
                requiredPropDefs = requiredPropDefs.Where(x => !x.Predefined || x.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).ToList();
                // Properties with an automatic value are filled by the vault and are not reported.
                requiredPropDefs = requiredPropDefs.Where(x => x.AutomaticValueType == MFAutomaticValueType.MFAutomaticValueTypeNone).ToList();

                if (requiredPropDefs != null && requiredPropDefs.Count > 0)
                {
                    // Names are joined with commas, e.g. "Name or title" and "Customer" give "Name
                    // or title, Customer".
                    List<string> propNames = requiredPropDefs.Where(x => x.Name != null).Select(x => x.Name).ToList();
                    yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Create Object",
                            "All mandatory properties are not defined. " +
                            "At least the following properties are missing: " +
                            propNames.Aggregate((i, j) => i + ", " + j));
                }
            }
        }
        

        /// <summary>
        /// Tries to create new object
        /// </summary>
        /// <param name="obj"></param>
        public override void Calculate(ObjVerEx obj)
        {
            // A background-configured calculation outside a job only queues a task with the object
            // ID and configuration, and then returns without creating anything.
            if (this.createObjectConfs.CreateInBackground && backgroundJob == null)
            {
                this.TaskLauncher.LaunchTask(new CreateObjectTaskDirective(obj.ObjID, this.createObjectConfs), PropertyCalculator.TaskLauncher.TaskType.CreateObject);
                return;
            }

            this.Logger?.Info($"Starting Create Object calculations... ");

            List<ObjVerEx> sourceObjects = null;
            // Source objects are resolved once and reused for every combination. GetSourceObjects
            // throws when the source cannot be resolved.
            if (this.createObjectConfs.CreateAsCopy)
            {
                sourceObjects = GetSourceObjects(obj);
                this.Logger?.Debug($"SourceObjects ({sourceObjects?.Count}) succesfully  resolved.");
            }

            List<int> newObjects = new List<int>();

            if (this.createObjectConfs.SeparateObjectForEachValueCombination)
            {
                if (this.createObjectConfs.ValueCombinationsForSeparateObjects != null && this.createObjectConfs.ValueCombinationsForSeparateObjects.Count > 0)
                {
                    // lookupLists and propDefs are parallel lists. Entry k holds the lookups read
                    // from the k-th source property and the property those values are written to.
                    // CreateObjects and ObjectExist rely on this pairing by index.
                    var lookupLists = new List<List<Lookup>>();
                    var propDefs = new List<MFilesAPI.PropertyDef>();
                    foreach (var valueCombination in this.createObjectConfs.ValueCombinationsForSeparateObjects)
                    {
                        var newSet = obj.GetLookupsFromProperty(valueCombination.PropertyValuesFrom).ToList();
                        lookupLists.Add(newSet);

                        var valueToPropDef = this.PropertyDefCache.GetPropertyDef(valueCombination.PropertyValueTo);
                        propDefs.Add(valueToPropDef);
                    }

                    this.Logger?.Debug($"ValueCombinationsForSeparateObjects succesfully resolved. ");

                    // Each element of toCreate is a sequence of lookups matched to propDefs by
                    // position. CreateObjects throws if the lengths differ.
                    var toCreate = lookupLists.CrossProduct();
                    int i = 0;
                    foreach (var setItem in toCreate)
                    {
                        if (this.backgroundJob != null)
                        {
                            // Progress is reported before each creation, so it shows the items
                            // already done. Integer division truncates, e.g. i = 3 of 8 gives 37
                            // percent.
                            this.backgroundJob.Update(
                                percentDone: 100 * i / toCreate.Count(),
                                message: $"{i}/{toCreate.Count()} created");

                            i++;
                        }

                        this.Logger?.Debug($"Creating object...");
                        newObjects.AddRange(CreateObjects(obj, this.createObjectConfs, sourceObjects, propDefs, setItem.ToList()));
                        this.Logger?.Debug($"Object created succesfully.");
                    }

                    if (this.backgroundJob != null)
                    {
                        // A final update closes the progress. An empty result reports 100 percent
                        // instead of dividing by zero.
                        int total = toCreate.Count();
                        this.backgroundJob.Update(
                            percentDone: total > 0 ? 100 * i / total : 100,
                            message: $"{i}/{total} created");
                    }
                }
            }
            else
            {
                this.Logger?.Debug($"Creating object...");
                // Without combinations, one call creates zero objects (duplicate found or no
                // source objects), one new object, or one copy per source object.
                newObjects.AddRange(CreateObjects(obj, this.createObjectConfs, sourceObjects));
                this.Logger?.Debug($"Object created succesfully.");

                if (this.backgroundJob != null)
                {
                    this.backgroundJob.Update(
                            percentDone: 100,
                            message: "Object created");
                }
            }

            // The write-back runs only outside a background job and only when something was
            // created. A failed check below logs an error and leaves the property unchanged.
            if (this.backgroundJob == null && this.SetValueTo != null && newObjects.Count > 0)
            {
                var setValues = this.PropertyDefCache.GetPropertyDef(this.SetValueTo);

                if (setValues.DataType != MFDataType.MFDatatypeMultiSelectLookup && setValues.DataType != MFDataType.MFDatatypeLookup)
                {
                    this.Logger.Error($"Objects cannot be added to property {setValues.Name}. Property needs to be lookup type.");
                    return;
                }
                else if (!this.createObjectConfs.CreateAsCopy && setValues.ValueList != (int)this.createObjectConfs.ObjectType)
                {
                    this.Logger.Error($"Objects cannot be added to property {setValues.Name}. Property lists different type of objects.");
                    return;
                }
                else if (setValues.DataType == MFDataType.MFDatatypeLookup)
                {
                    if (this.keepPreviousContent || this.createObjectConfs.SeparateObjectForEachValueCombination)
                    {
                        this.Logger.Error($"Objects cannot be added to property {setValues.Name}. There might be more than 1 objects as an result and current property can only contain 1.");
                        return;
                    }
                }

                Lookups result = new Lookups();

                // With keepPreviousContent the existing lookups come first and the new objects are
                // appended after them.
                if (this.keepPreviousContent && obj.HasValue(this.SetValueTo))
                {
                    result.AddRange(obj.GetLookups(this.SetValueTo));
                }

                foreach (var id in newObjects)
                {
                    // IDs of -1 are not added as lookups.
                    if (id != -1)
                    {
                        var lookup = new Lookup
                        {
                            Item = id,
                            ObjectType = setValues.ValueList,
                        };

                        // Index -1 appends the lookup to the end of the collection.
                        result.Add(-1, lookup);
                    }
                }

                // This still catches cases the earlier checks miss. For example, a single-select
                // target and two source objects copied in one run give two lookups, and nothing is
                // written.
                if (setValues.DataType == MFDataType.MFDatatypeLookup && result.Count > 1)
                {
                    this.Logger.Error($"More than 1 object is tried to save for property {setValues.Name}. Property is single select and values cannot be saved.");
                    return;
                }

                // The value is set using the property's own data type, so the same Lookups serves
                // single- and multi-select targets.
                obj.SetProperty(this.SetValueTo, setValues.DataType, result);
            }

            this.Logger?.Info($"Create Object calculations succesfully done.");
        }

        /// <summary>
        /// Tries to find object class which new object will be created.
        /// </summary>
        /// <param name="calculatedProperty"></param>
        /// <returns></returns>
        private int FindObjectClass(CreateObjectsCalculationConfig calculatedProperty)
        {
            // Duplicate-detection conditions are searched first, but only when
            // CreateOnlyIfDoesNotExist is on. OtherPropertyValues are searched next. The first
            // Class condition found decides the result. For example, OtherPropertyValues of [Name
            // constant, Class dynamic] returns NonConstantExpressionObjectClassID.
            int classId = UnlinkedExpressionObjectClassID;

            if (calculatedProperty.CreateOnlyIfDoesNotExist && calculatedProperty.ConditionsForDuplicateDetection != null && calculatedProperty.ConditionsForDuplicateDetection.Count > 0)
            {
                foreach (PropertyCondition cond in calculatedProperty.ConditionsForDuplicateDetection)
                {
                    classId = IsObjectClass(cond);
                    if (classId != UnlinkedExpressionObjectClassID)
                    {
                        return classId;
                    }
                }
            }

            if (calculatedProperty.OtherPropertyValues != null && calculatedProperty.OtherPropertyValues.Count > 0)
            {
                foreach (PropertyCondition cond in calculatedProperty.OtherPropertyValues)
                {
                    classId = IsObjectClass(cond);
                    if (classId != UnlinkedExpressionObjectClassID)
                    {
                        return classId;
                    }

                }
            }

            return classId;
        }

        /// <summary>
        /// Evaluates is property Class and if it is, tries to parse objectclass.
        /// </summary>
        /// <param name="cond"></param>
        /// <returns></returns>
        private int IsObjectClass(PropertyCondition cond)
        {
            // Only conditions that target the built-in Class property can give a class. Any other
            // condition yields UnlinkedExpressionObjectClassID.
            if(cond.SetValueTo.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
            {
                if(cond.ValueType != PropertyConditionValueType.Constant.ToString())
                {
                    return NonConstantExpressionObjectClassID;
                }
                else if(cond.StaticValue != null && cond.StaticValue.TypedValue != null && cond.StaticValue.TypedValue.Value != null)
                {
                    // The configured typed value is converted to an API value, and its lookup item
                    // is the class ID.
                    return cond.StaticValue.TypedValue.ToApiObject(this.Vault).GetValueAsLookup().Item;
                }
            }

            // A constant Class condition with no value also lands here, so it counts the same as
            // no Class condition.
            return UnlinkedExpressionObjectClassID;
        }

        /// <summary>
        /// Iteratates defined properties and removes from required properties which are defined.
        /// </summary>
        /// <param name="requiredProperties"></param>
        /// <param name="calculatedProperty"></param>
        /// <returns></returns>
        private static List<AssociatedPropertyDef> NotDefinedProperties(List<AssociatedPropertyDef> requiredProperties, CreateObjectsCalculationConfig calculatedProperty)
        {
            // Value combination targets count as defined whatever values are found at runtime,
            // because CreateObjects writes them for every combination.
            if(calculatedProperty.SeparateObjectForEachValueCombination && calculatedProperty.ValueCombinationsForSeparateObjects != null && calculatedProperty.ValueCombinationsForSeparateObjects.Count > 0)
            {
                var definedProperties = calculatedProperty.ValueCombinationsForSeparateObjects.Select(x => x.PropertyValueTo.ID).ToList();
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            // Duplicate conditions count only when CreateOnlyIfDoesNotExist is on. That matches
            // CreateObjects, which writes those values only in that case.
            if (calculatedProperty.CreateOnlyIfDoesNotExist && calculatedProperty.ConditionsForDuplicateDetection != null && calculatedProperty.ConditionsForDuplicateDetection.Count > 0)
            {
                var definedProperties = PropertyDefinedAndNotEmpty(calculatedProperty.ConditionsForDuplicateDetection);
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            if (calculatedProperty.OtherPropertyValues != null && calculatedProperty.OtherPropertyValues != null)
            {
                var definedProperties = PropertyDefinedAndNotEmpty(calculatedProperty.OtherPropertyValues);
                requiredProperties = requiredProperties.Where(x => definedProperties.All(y => y != x.PropertyDef)).ToList();
            }

            return requiredProperties;
        }

        /// <summary>
        /// Evaluates is property condition valid and not anymore empty
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        private static List<int> PropertyDefinedAndNotEmpty(List<PropertyCondition> conditions)
        {
            // Constant conditions count as defining their property only when given by value with
            // non-empty display text. Dynamic conditions need a non-empty Value. Other value types
            // pass both filters unchanged.
            conditions = conditions.Where(x => x.ValueType != PropertyConditionValueType.Constant.ToString() || 
                                               (x.StaticValue != null && 
                                                x.StaticValue.Mode == MFiles.VAF.Configuration.TypedValueSettingMode.ByValue && 
                                                x.StaticValue.TypedValue != null && 
                                                x.StaticValue.TypedValue.DisplayValue != "")).ToList();
            
            conditions = conditions.Where(x => x.ValueType != PropertyConditionValueType.Dynamic.ToString() || 
                                               (x.Value != null && x.Value != "")).ToList();
            
            // Returns target property IDs; duplicates are harmless because callers only test
            // membership.
            return conditions.Select(x => x.SetValueTo.ID).ToList();
            
        }

        /// <summary>
        /// Finds used calculations and property definitions without calculated values
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="classID"></param>
        /// <param name="notDefinedProperties"></param>
        /// <returns></returns>
        private List<AssociatedPropertyDef> PropertiesWithoutCalculatedValues(Vault vault, int classID, List<AssociatedPropertyDef> notDefinedProperties)
        {
            // Finds the not-defined properties that no configured calculation could fill for this
            // class. An empty or null input returns an empty list.
            if (notDefinedProperties != null && notDefinedProperties.Count > 0)
            {
                List<ClassWithCalculatedProperties> classes = new List<ClassWithCalculatedProperties>();
                // Keeps only the configured classes whose matching classes include classID.
                classes = Configuration.Classes.Where(x => SearchFunctionality.FindPossibleClasses(vault, x).Select(y => y.ID).Contains(classID)).ToList();

                List<AutomaticValueProperty> possibleProperties = new List<AutomaticValueProperty>();

                
                possibleProperties = classes.Where(y => y.Properties != null).SelectMany(x => x.Properties).ToList();
                // Drops calculations whose basic conditions rule out this class.
                possibleProperties = possibleProperties.Where(x => CalculationPossibleForClass(vault, classID, x)).ToList();

                // Calculations nested under grouping levels are added, so their targets also count
                // as filled.
                possibleProperties.AddRange(AddPropertiesInSubGroup(vault, classID, possibleProperties));

                // Entries without a SetValueTo cannot fill a property and are ignored. Each
                // remaining required property is matched by target property ID.
                var fullPropertiesWithoutCalculations = notDefinedProperties.Where(x => !possibleProperties.Where(z => z.SetValueTo != null).Any(y => y.SetValueTo.ID == x.PropertyDef)).ToList();
                
                return fullPropertiesWithoutCalculations;
            }

            return new List<AssociatedPropertyDef>();
        }

        /// <summary>
        /// Evaluates calculation is possible for given classID.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="classID"></param>
        /// <param name="calculatedProperty"></param>
        /// <returns></returns>
        private static bool CalculationPossibleForClass(Vault vault, int classID, AutomaticValueProperty calculatedProperty)
        {
            // Starts as possible and becomes impossible only when a "Basic Conditions" entry's
            // matching classes exclude classID. Other condition types and an empty list leave it
            // true.
            bool possibleForClass = true;
            if (calculatedProperty.Condition != null && calculatedProperty.Condition.Count > 0)
            {
                foreach (var cond in calculatedProperty.Condition)
                {
                    if (cond.ConditionType == "Basic Conditions")
                    {
                        if (!SearchFunctionality.FindPossibleClassesConditionJA(vault, cond.BasicConditions).Select(x => x.ID).Contains(classID))
                        {
                            possibleForClass = false;
                            break;
                        }
                    }
                }
            }
            return possibleForClass;
        }

        /// <summary>
        /// Finds grouping level properties from properties in subgropus.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="classID"></param>
        /// <param name="possibleProperties"></param>
        /// <returns></returns>
        private List<AutomaticValueProperty> AddPropertiesInSubGroup(Vault vault, int classID, List<AutomaticValueProperty> possibleProperties)
        {
            // Works recursively, one nesting level per call, and stops at the first level that has
            // no "Grouping Level" entry. Children of every entry at that level are collected, not
            // only those of the grouping entries. For example, group G with children [P1, G2] and
            // G2 with child [P2] returns [P1, G2, P2].
            if (possibleProperties == null) return new List<AutomaticValueProperty>();

            var groupingLevelProps = possibleProperties.Where(x => x.DataType == "Grouping Level").ToList();
            if (groupingLevelProps == null || groupingLevelProps.Count < 1) return new List<AutomaticValueProperty>();

            var newProparties = possibleProperties.Where(x => x.Properties != null).SelectMany(x => x.Properties).ToList();
            newProparties = newProparties.Where(x => CalculationPossibleForClass(vault, classID, x)).ToList();
            newProparties.AddRange(AddPropertiesInSubGroup(vault, classID, newProparties));

            return newProparties;
        }

        /// <summary>
        /// Creates new objects. One or multiple depending on settings
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="createObjectConfs"></param>
        /// <returns></returns>
        private List<int> CreateObjects(
            ObjVerEx obj, 
            CreateObjectsCalculationConfig createObjectConfs,
            List<MFiles.VAF.Common.ObjVerEx> sourceObjects,
            List<MFilesAPI.PropertyDef> props = null,
            List<Lookup> value = null)
        {
            // A null sourceObjects means a new object is made rather than a copy. An empty list
            // means copy mode found no source, and nothing is created.
            if (sourceObjects?.Count == 0)
            {
                return new List<int>();
            }

            if (createObjectConfs.CreateOnlyIfDoesNotExist)
            {
                // The duplicate search uses the configured object type, or in copy mode the type
                // of the first source object only.
                int objType = -1;
                if (sourceObjects == null)
                {
                    objType = (int)createObjectConfs.ObjectType;
                }
                else
                {
                    objType = sourceObjects[0].Type;
                }

                // One duplicate search covers the whole call. A match prevents every copy, even
                // when there are several source objects.
                if (this.ObjectExist(obj, objType, createObjectConfs.ConditionsForDuplicateDetection, props, value))
                {
                    this.Logger?.Debug($"Object already exists based on ConditionsForDuplicateDetection. ");
                    return new List<int>();
                }
            }

            MFPropertyValuesBuilder propertyValuesBuilder = new MFPropertyValuesBuilder(obj.Vault);

            // Combination values go in first, and the count check keeps each property paired with
            // its value.
            if (props != null && props.Count > 0 && value != null && value.Count > 0)
            {
                if (props.Count != value.Count)
                {
                    throw new Exception("Amount of properties and values does not match.");
                }
                for (int i = 0; i < value.Count; i++)
                {
                    propertyValuesBuilder.Add(props[i].ID, props[i].DataType, value[i]);
                }
                this.Logger?.Debug($"Property values for new object succesfully resolved. ");
            }

            // Duplicate-detection values are also written to the new object, so it carries the
            // same values the duplicate search looked for.
            if (createObjectConfs.CreateOnlyIfDoesNotExist && createObjectConfs.ConditionsForDuplicateDetection != null && createObjectConfs.ConditionsForDuplicateDetection.Count > 0)
            {
                foreach (var propertyCondition in createObjectConfs.ConditionsForDuplicateDetection)
                {
                    // Each condition is resolved against obj into a search condition, and its
                    // property and typed value are reused as a property value.
                    var condition = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(propertyCondition, obj);
                    var propertyDef = this.PropertyDefCache.GetPropertyDef(condition.Expression.DataPropertyValuePropertyDef);
                    propertyValuesBuilder.Add(propertyDef.ID, propertyDef.DataType, condition.TypedValue.Value);
                }
                this.Logger?.Debug($"ConditionsForDuplicateDetection properties succesfully resolved. ");
            }

            if (createObjectConfs.OtherPropertyValues != null && createObjectConfs.OtherPropertyValues.Count > 0)
            {
                foreach (var propertyCondition in createObjectConfs.OtherPropertyValues)
                {
                    var condition = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(propertyCondition, obj);
                    var propertyDef = this.PropertyDefCache.GetPropertyDef(condition.Expression.DataPropertyValuePropertyDef);
                    propertyValuesBuilder.Add(propertyDef.ID, propertyDef.DataType, condition.TypedValue.Value);

                }
                this.Logger?.Debug($"OtherPropertyValues succesfully resolved. ");
            }

            if (sourceObjects != null)
            {
                // In copy mode the collected values are applied to every copy. The file-name
                // suffix is expanded against obj, not against the copy.
                return CreateObjectsAsCopy(
                    propertyValuesBuilder.Values,
                    createObjectConfs.PropertiesToBeRemoved,
                    ExpandPlaceholderText(obj, createObjectConfs.AppendTextToFileNames),
                    sourceObjects);
            }
            else
            {
                // Makes one new object of the configured type; the call returns its ID.
                return new List<int> { obj.Vault.ObjectOperations.CreateNewObjectExQuick((int)createObjectConfs.ObjectType, propertyValuesBuilder.Values) };
            }
        }

        /// <summary>
        /// Gets ObjVerEx objects from property defined runtime by using placeholder.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private List<ObjVerEx> GetObjVerExFromPlaceholder(ObjVerEx obj, string value)
        {
            // A placeholder can expand to several objects, and each becomes a source object to
            // copy.
            return obj.ExpandPlaceholders(value)
                             .GetExpandedValues<ObjVerEx>()
                             .ToList();
        }

        /// <summary>
        /// Expands placeholder text.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        private string ExpandPlaceholderText(ObjVerEx obj, string text)
        {
            // Blank text gives null, which AppendTextToFileNames treats as nothing to append.
            if(string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Missing values expand to nothing, and numbers are written without digit grouping,
            // e.g. 1234 rather than 1,234.
            var settings = new PlaceholderTemplateSettings
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = CommandProviders.GetDefaultProviders()
            };

            return obj.ExpandPlaceholders(text, settings).Text;
        }


        /// <summary>
        /// SourceObject is either a GUID or placeholder text. Both forms produce the list copied by
        /// CreateObjectsAsCopy.
        /// </summary>
        private List<ObjVerEx> GetSourceObjects(ObjVerEx obj)
        {
            if(this.createObjectConfs.SourceObject == null)
            {
                throw new Exception("Source object was not set in the Create object configurations.");
            }

            List<ObjVerEx> sourceObjects = new List<ObjVerEx>();

            if (this.createObjectConfs.SourceObject.IsGUID())
            {
                try
                {
                    // Any failure of the GUID lookup is rethrown with a message naming the GUID.
                    var objIdResult = obj.Vault.ObjectOperations.GetObjIDByGUID(this.createObjectConfs.SourceObject);
                    // Version -1 refers to the latest version of the object.
                    ObjVerEx objResult = new ObjVerEx(obj.Vault, objIdResult.Type, objIdResult.ID, -1);
                    sourceObjects.Add(objResult);
                }
                catch (Exception)
                {
                    throw new Exception($"Source object was not found with GUID {this.createObjectConfs.SourceObject}.");
                }
            }
            else
            {
                sourceObjects.AddRange(GetObjVerExFromPlaceholder(obj, this.createObjectConfs.SourceObject));
            }

            return sourceObjects;
        }

        /// <summary>
        /// Creates new object a copy of source object.
        /// </summary>
        /// <param name="updatedValues"></param>
        /// <param name="propertiesToBeRemoved"></param>
        /// <param name="fileNamePostFix"></param>
        /// <param name="sourceObjects"></param>
        /// <returns></returns>
        private List<int> CreateObjectsAsCopy(
            PropertyValues updatedValues,
            List<MFIdentifier> propertiesToBeRemoved,
            string fileNamePostFix,
            List<ObjVerEx> sourceObjects)
        {
            // For each source, the copy is made while checked out, then adjusted and saved. After
            // that its files are renamed and it is checked in, so all changes land before
            // check-in.
            List<int> newObjects = new List<int>();
            if (sourceObjects.Count == 0)
            {
                return newObjects;
            }

            sourceObjects.ForEach(sourceObject =>
            {
                this.Logger?.Debug($"Creating object as copy... ");
                // The copy stays checked out so its properties and files can still be changed. It
                // is a single-file document only when the source is one.
                ObjVerEx objCopy = sourceObject.CreateCopy(new ObjectCopyOptions()
                {
                    CheckInObject = false,
                    SetSingleFileDocumentIfAppropriate = sourceObject.Info.SingleFile
                });

                // The template flag is removed so a copy made from a template is not itself a
                // template.
                objCopy.RemoveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate);

                if (propertiesToBeRemoved != null)
                {
                    foreach (var propertyId in propertiesToBeRemoved)
                    {
                        objCopy.RemoveProperty(propertyId);
                    }
                }

                // Set after removals, so a property both removed and configured ends up with the
                // configured value.
                if (updatedValues != null)
                {
                    foreach (PropertyValue updatedValue in updatedValues)
                    {
                        objCopy.SetProperty(updatedValue);
                    }
                }

                // Properties are saved before the rename step, because that step refreshes the
                // object from the vault.
                objCopy.SaveProperties();

                this.AppendTextToFileNames(objCopy, fileNamePostFix);
                objCopy.CheckIn();

                newObjects.Add(objCopy.ID);

                this.Logger?.Debug($"Object succesfully created as copy. ");
            });

            return newObjects;
        }

        /// <summary>
        /// If new object is multifile document, textToAppend will be added all filenames.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="text"></param>
        private void AppendTextToFileNames(ObjVerEx obj, string text)
        {
            // Nothing is appended for blank text or single-file documents. For example, file
            // "Report" with text "_copy" becomes "Report_copy" and keeps its extension.
            if(string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (obj.Info.SingleFile)
            {
                return;
            }

            // Refresh loads the files of the saved copy so their current file versions are used
            // for renaming.
            obj.Refresh();

            foreach (ObjectFile objFile in obj.Info.Files)
            {
                obj.Vault.ObjectFileOperations.RenameFile(
                    obj.Info.ObjVer,
                    objFile.FileVer,
                    objFile.Title + text,
                    objFile.Extension,
                    false);
            }
        }

        /// <summary>
        /// Evaluates is given object already exists
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="objType"></param>
        /// <param name="conditionsForDuplicateDetection"></param>
        /// <param name="props"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool ObjectExist(ObjVerEx obj, MFIdentifier objType, List<PropertyCondition> conditionsForDuplicateDetection, List<MFilesAPI.PropertyDef> props, List<Lookup> value)
        {
            // Searches non-deleted objects of the given type. Every added condition narrows the
            // search, and any hit means the object exists.
            MFSearchBuilder sb = new MFSearchBuilder(obj.Vault);
            sb.ObjType(objType);
            sb.Deleted(false);

            if (props != null && props.Count > 0 && value != null && value.Count > 0)
            {
                if (props.Count != value.Count)
                {
                    throw new Exception("Amount of properties and values does not match.");
                }
                // Each combination value becomes its own lookup condition on its paired property.
                // A null condition from the helper is skipped.
                for (int i = 0; i < value.Count; i++)
                {
                    Lookups lookups = new Lookups();
                    lookups.Add(-1, value[i]);

                    SearchCondition sc = SearchFunctionality.CreateSearchConditionLU(props[i].ID, lookups);
                    if (sc != null)
                    {
                        sb.Conditions.Add(-1, sc);
                    }
                }
            }

            if (conditionsForDuplicateDetection != null && conditionsForDuplicateDetection.Count > 0)
            {
                foreach (PropertyCondition propertyCondition in conditionsForDuplicateDetection)
                {
                    // Conditions are resolved against obj, the same way CreateObjects resolves the
                    // values it writes.
                    SearchCondition sc = new SearchFunctionality(this.PropertyDefCache).CreatePropertyCondition(propertyCondition, obj);
                    if (sc != null)
                    {
                        sb.Conditions.Add(-1, sc);
                    }
                }
            }

            var result = sb.Find();

            return result.Count > 0;
        }
    }
}
