/*
 * Calculates automatic property values on an object during vault events, and also runs configured
 * automatic workflow state transitions and keeps the configuration's display names and validation
 * findings current. In the event path, ValueUpdateNeeded chooses the configured groups that apply
 * to the event and object, and HandleGroup runs each group's property calculations, error checks
 * and related-object updates against the shared ObjVerEx. Properties are saved only when they
 * differ from a snapshot taken before any group ran. Related objects are first pushed with
 * PushToNVS, and those needing an immediate update are then queued as tasks. The state-transition
 * path nests loops over workflows, object types and transitions, searches for objects in each
 * from-state, moves them and adds up the successful saves. The configuration path rewrites Name
 * fields from vault lookups and yields findings that are prefixed with the owning item's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MF = MFiles.VAF.Configuration;
using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.AppTasks;
using Newtonsoft.Json.Linq;
using MFiles.VAF.Common;
using PropertyCalculator.Common;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.ExtensionMethods;

namespace PropertyCalculator
{
    public class CoreFunctionality
    {
        /// <summary>
        /// Comes from PropertyDefCache.GetCache for this vault; it is used for property names and
        /// is also passed to each ConditionFunctionality that UpdateProperty creates.
        /// </summary>
        readonly private PropertyDefCache propertyDefCache;
        readonly private Vault vault;
        readonly private Configuration configuration;
        readonly private TaskLauncher taskLauncher;
        readonly private ConditionFunctionality conditionFunctionality;
        readonly ILogger logger;
        #region ---------------------------------------------------- Automatic state transitions
        /// <summary>
        /// Does nothing unless the configuration is activated, lists at least one workflow and
        /// applies to this vault. It logs only when at least one object actually changed state.
        /// </summary>
        public void LaunchStateTransitions(AutomaticStateTransitions stateTransitions, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            int amoutOfStateTransitions = 0;
            if (stateTransitions != null && stateTransitions.Activated && stateTransitions.Workflows != null && stateTransitions.Workflows.Count > 0 && RunStateTransitionsInCurrentVault(stateTransitions.Vaults)) {
                foreach (WorkFlowConfs wf in stateTransitions.Workflows) {
                    amoutOfStateTransitions += LaunchStateTransitionInWorkflow(wf, hourlyBgProcess);
                }
            }

            if (amoutOfStateTransitions > 0) {
                logger.Info($"Alternative automatic state transitions checked. Amount of updated states: {amoutOfStateTransitions}");
            }
        }

        /// <summary>
        /// A null or empty vault list means the transitions run in every vault. Otherwise the
        /// current session's vault GUID must match one entry, so a list holding only another
        /// vault's GUID returns false.
        /// </summary>
        private bool RunStateTransitionsInCurrentVault(List<MFVault> vaults)
        {
            if (vaults == null || vaults.Count < 1)
                return true;
            
            foreach(var v in vaults) {
                if (v.VaultGuid == vault.SessionInfo.VaultGUID)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Entries without object types, a workflow or any transitions add nothing. The result is
        /// the sum of successful state changes over every transition in this workflow.
        /// </summary>
        private int LaunchStateTransitionInWorkflow(WorkFlowConfs wf, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            int amoutOfStateTransitions = 0;
            if (wf != null && wf.ObjectTypes != null && wf.Workflow != null && wf.AutomaticStateTransitions != null && wf.AutomaticStateTransitions.Count > 0) {
                foreach (AutomaticStateTransition st in wf.AutomaticStateTransitions) {
                    amoutOfStateTransitions += LaunchStateTransition(wf.ObjectTypes, wf.Workflow, st, hourlyBgProcess);
                }
            }
            return amoutOfStateTransitions;
        }

        /// <summary>
        /// Requires a workflow and a from-state. Each object type is searched separately, and the
        /// counts from all types are added together.
        /// </summary>
        private int LaunchStateTransition(List<MF.MFIdentifier> objectTypes, MF.MFIdentifier workflow, AutomaticStateTransition st, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            int amoutOfStateTransitions = 0;
            if (objectTypes != null && objectTypes.Count > 0 && workflow != null && st != null && st.FromState != null) {
                foreach (MF.MFIdentifier objType in objectTypes) {
                    amoutOfStateTransitions += LaunchStateTransitionForObjType(objType, st, hourlyBgProcess);
                }
            }

            return amoutOfStateTransitions;
        }

        /// <summary>
        /// Finds objects of this type that are not deleted, not checked out and currently in the
        /// transition's from-state, narrowed further by the transition's own conditions. If
        /// building or running the search throws, the error is logged and searchResults stays the
        /// empty list, so the method returns 0.
        /// </summary>
        private int LaunchStateTransitionForObjType(MF.MFIdentifier objType, AutomaticStateTransition st, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            int amoutOfStateTransitions = 0;
            SearchConditions conditions = new SearchConditions();
            List<MFiles.VAF.Common.ObjVerEx> searchResults = new List<MFiles.VAF.Common.ObjVerEx>();
            try {
                if (st.Conditions != null)
                    conditions = st.Conditions.ToApiObject(vault);

                MFiles.VAF.Common.MFSearchBuilder search = new MFiles.VAF.Common.MFSearchBuilder(vault, conditions);
                search.Deleted(false);
                search.ObjType(objType);
                search.IsCheckedOut(false);
                search.Property((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, st.FromState.ID);
                searchResults = search.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false);
            }
            catch (Exception e) {
                string stName = string.IsNullOrEmpty(st.Name) ? "" : st.Name;
                logger.Error(e, $"Automatic state transition \"{stName}\" failed. Objects cannot be searched. Please check state transition conditions in configurations.");
            }

            if (searchResults != null && searchResults.Count > 0) {
                foreach (MFiles.VAF.Common.ObjVerEx result in searchResults) {
                    // Progress is reported once for each found object, before it is updated.
                    hourlyBgProcess.Update(99, "Handling state transitions.");
                    // Only objects whose save succeeded are counted, so 3 found objects with one
                    // failed save give 2.
                    if (UpdateState(result, st))
                        amoutOfStateTransitions++;
                }
            }
            return amoutOfStateTransitions;
        }

        /// <summary>
        /// Returns true only when a target state was set and SaveProperties completed without
        /// throwing. A workflow change takes priority over a plain ToState when both are
        /// configured.
        /// </summary>
        private bool UpdateState(MFiles.VAF.Common.ObjVerEx result, AutomaticStateTransition st)
        {
            if (result != null && st != null) {
                if (st.ChangeWorkflow && st.ToAnotherWorkflow != null && st.ToAnotherWorkflow.ToState != null && st.ToAnotherWorkflow.Workflow != null) {
                    // The object moves to the other workflow together with its state.
                    result.SetWorkflowState(st.ToAnotherWorkflow.Workflow, st.ToAnotherWorkflow.ToState);
                }
                else if (st.ToState != null) {
                    // No workflow is passed here; only the target state is set.
                    result.SetWorkflowState(null, st.ToState);
                }
                else {
                    // Neither a complete workflow change nor a ToState is configured, so nothing
                    // is set or saved.
                    logger.Error($"Automatic state transition configurations are invalid. Please fix them in Admin tool.");
                    return false;
                }

                try {
                    result.SaveProperties();
                    return true;
                }
                catch (Exception e) {
                    logger.Error(e, $"Automatic state transition {st.Name} failed for object: {result.Info.Title} ({result.ID})");
                    return false;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The logger and property definition cache are created here, so every method can rely on
        /// them being set.
        /// </summary>
        public CoreFunctionality(Vault vault, Configuration configuration, TaskLauncher taskLauncher, ConditionFunctionality conditionFunctionality)
        {
            this.vault = vault;
            this.configuration = configuration;
            this.propertyDefCache = PropertyDefCache.GetCache(vault);
            this.taskLauncher = taskLauncher;
            this.conditionFunctionality = conditionFunctionality;
            this.logger = LogManager.GetLogger(typeof(CoreFunctionality));
        }

        /// <summary>
        /// Renames each transition that has a from-state to the "From -&gt; To" form built by
        /// UpdateStateTransitionName.
        /// </summary>
        public void UpdateNamesInAutomaticStateTransitionConf(AutomaticStateTransitions stateTransitions)
        {
            if (stateTransitions != null && stateTransitions.Workflows != null && stateTransitions.Workflows.Count > 0) {
                foreach (WorkFlowConfs wf in stateTransitions.Workflows) {
                    if (wf != null && wf.AutomaticStateTransitions != null && wf.AutomaticStateTransitions.Count > 0) {
                        foreach (AutomaticStateTransition st in wf.AutomaticStateTransitions) {
                            UpdateStateTransitionName(st);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the group's name first, then the names of each property, error case and
        /// related-object entry inside it. Every child is handled even if an earlier name lookup
        /// failed.
        /// </summary>
        public void GroupConfigurationModification(Vault vault, ClassWithCalculatedProperties group)
        {
            if (group == null)
                return;
            SetGroupName(vault, group);
            if (group.Properties != null && group.Properties.Count > 0) {
                foreach (AutomaticValueProperty prop in group.Properties) {
                    PropertyConfigurationModification(vault, prop);
                }
            }
            if (group.ErrorCases != null && group.ErrorCases.Count > 0) {
                foreach (ErrorCases errorCase in group.ErrorCases) {
                    RiseErrorMessage.ErrorCaseConfigurationModification(vault, errorCase);
                }
            }
            if (group.ObjectsToUpdate != null && group.ObjectsToUpdate.Count > 0) {
                foreach (RelatedObjectsToUpdate objectToUpdate in group.ObjectsToUpdate) {
                    RelatedObjectUpdater.RelatedObjectConfigurationModification(vault, objectToUpdate, conditionFunctionality);
                }
            }
        }

        /// <summary>
        /// This is an iterator, so none of its checks run until the findings are enumerated. A
        /// missing class on a non-custom group is reported, but validation still continues through
        /// the group. The possible classes are found once and shared by every property's
        /// calculation.
        /// </summary>
        public IEnumerable<MF.ValidationFinding> ValidateGroup(Vault vault, ClassWithCalculatedProperties group)
        {
            if (!group.CustomGroup && group.Class == null) {
                yield return new MF.ValidationFinding(MF.ValidationFindingType.Error, "Class", "Class cannot be empty.");
            }
            var possibleClasses = SearchFunctionality.FindPossibleClasses(vault, group);
            var calculations = new List<ICalculation>();
            if (group.Properties != null && group.Properties.Count > 0) {
                foreach (AutomaticValueProperty calculatedProperty in group.Properties) {
                    if (calculatedProperty != null) {
                        var calculation = Calculation.GetCalculationFromCalculatedPropertyConfig(
                            new CommonCalculationSettings(vault, configuration, taskLauncher, calculatedProperty, conditionFunctionality, calculatedProperty.SetValueTo), possibleClasses);
                        if (calculation != null)
                            calculations.Add(calculation);
                        // A null calculation gives no findings; its conditions are still validated.
                        foreach (var finding in ValidatePropertyCalculation(calculation, calculatedProperty)) {
                            // Prefixes the reference with the property name, so a property named
                            // "Total: Calculation" with a finding on "Expression" reports "Total:
                            // Calculation.Expression".
                            yield return new MF.ValidationFinding(
                                finding.Type, calculatedProperty.Name + "." + finding.Reference, finding.Description);
                        }
                    }
                }
            }

            if (group.ErrorCases != null && group.ErrorCases.Count > 0) {
                foreach (ErrorCases errorCase in group.ErrorCases) {
                    if (errorCase != null) {
                        foreach (var finding in RiseErrorMessage.ValidateErrorCase(errorCase)) {
                            yield return new MF.ValidationFinding(
                                finding.Type, errorCase.ErrorName + "." + finding.Reference, finding.Description);
                        }
                    }
                }
            }

            if (group.ObjectsToUpdate != null && group.ObjectsToUpdate.Count > 0) {
                foreach (RelatedObjectsToUpdate objectToUpdate in group.ObjectsToUpdate) {
                    if (objectToUpdate != null) {
                        foreach (var finding in RelatedObjectUpdater.ValidateRelatedObjectsToUpdate(objectToUpdate)) {
                            yield return new MF.ValidationFinding(
                                finding.Type, objectToUpdate.Name + "." + finding.Reference, finding.Description);
                        }
                    }
                }
            }
        }

        #region OnPropertyValueUpdateNeeded handling and property value calculation
        // Handles the OnPropertyValueUpdateNeeded
        public void ValueUpdateNeeded(MFiles.VAF.Common.EventHandlerEnvironment env)
        {
            // Collects the related objects from every handled group so that they are pushed in one
            // step after all groups have run.
            ObjectsToUpdate otu = new ObjectsToUpdate();
            if (configuration.Classes != null) {
                // Snapshot taken before any group runs; comparing against it decides whether a
                // save is needed at all.
                PropertyValues propValuesOrigDataLayerStatus = env.ObjVerEx.Properties.Clone();
                foreach (ClassWithCalculatedProperties cl in configuration.Classes) {
                    // A group is handled when its class matches the object's class, or when it is
                    // a custom group with no conditions or with conditions that match. Several
                    // groups can apply to one object, and they run in configuration order on the
                    // same ObjVerEx.
                    if (ShouldHandleGroup(env.ObjVerEx.Version, env.EventType, cl)) {
                        if (!cl.CustomGroup && (int)cl.Class == env.ObjVerEx.Class) {
                            // Handle class specific properties
                            HandleGroup(env, cl, otu);
                        }
                        else if (cl.CustomGroup && (cl.GroupConditions == null || cl.GroupConditions.IsMatch(env.ObjVerEx))) {
                            // Handle user defined property values
                            HandleGroup(env, cl, otu);
                        }
                    }
                }
                // Saves only if some group actually changed a value, so events that change nothing
                // cause no extra save.
                if (!propValuesOrigDataLayerStatus.EqualTo(env.ObjVerEx.Properties)) {
                    env.ObjVerEx.SaveProperties();
                    // The object's modified-by user is set only for a real user (ID above 0) and
                    // only when the current transaction's display value equals the master
                    // transaction's.
                    if (env.CurrentUserID > 0 && env.CurrentTransactionID.DisplayValue == env.MasterTransactionID.DisplayValue) {
                        env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
                    }
                }
                // The exception propagates out of the event handler when the related objects
                // cannot be stored.
                if (!otu.PushToNVS(env.Vault))
                    throw new Exception("Failed to update related objects. Please try again.");
                var objectsToUpdateNow = otu.GetObjectsToUpdateNow();
                if (objectsToUpdateNow.Count > 0) {
                    objectsToUpdateNow.ForEach(x =>
                        taskLauncher.LaunchTask(new UpdateObjectTaskDirective(x.ObjID), TaskLauncher.TaskType.UpdateRelatedObject)
                    );
                }
            }
        }

        /// <summary>
        /// A null calculation contributes no findings of its own, but the property's conditions are
        /// always validated.
        /// </summary>
        static private IEnumerable<MF.ValidationFinding> ValidatePropertyCalculation(ICalculation calculation, AutomaticValueProperty calculatedProperty)
        {
            return (calculation?.Validate() ?? Enumerable.Empty<MF.ValidationFinding>()).Concat(ConditionFunctionality.ValidateConditions(calculatedProperty.Condition));
        }

        /// <summary>
        /// Looks up both state names in the built-in states value list. When there is no target
        /// state the name is left unchanged, and any failed lookup is swallowed, which also leaves
        /// the existing name in place.
        /// </summary>
        private void UpdateStateTransitionName(AutomaticStateTransition st)
        {
            if (st != null && st.FromState != null) {
                try {
                    ValueListItem from = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.FromState.ID);
                    ValueListItem to = null;

                    if (st.ChangeWorkflow && st.ToAnotherWorkflow != null && st.ToAnotherWorkflow.ToState != null) {
                        to = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.ToAnotherWorkflow.ToState.ID);
                    }
                    else if (st.ToState != null) {
                        to = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.ToState.ID);
                    }
                    else {
                        return;
                    }

                    st.Name = from.Name + " -> " + to.Name;
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Builds the name from scratch each time: an optional "BCIC: " prefix, then the class or
        /// custom label, then the description in brackets. For example, a BeforeCheckInChanges
        /// group for a class named "Invoice" with description "net" becomes "BCIC: Invoice (net)".
        /// </summary>
        private void SetGroupName(Vault vault, ClassWithCalculatedProperties group)
        {
            group.Name = "";
            if (group.EventHandlerForPropertyCalculation == "BeforeCheckInChanges") {
                group.Name += "BCIC: ";
            }

            if (group.CustomGroup) {
                if (group.GroupConditions == null) {
                    group.Name += "Common Rules";
                }
                else {
                    group.Name += "Custom";
                }
            } else {
                try {
                    // If the class cannot be read, the group is labelled "Custom" rather than
                    // failing.
                    var cl = vault.ClassOperations.GetObjectClass((int)group.Class);
                    group.Name += cl.Name;
                } catch (Exception) { group.Name += "Custom"; }
            }
            if (group.Description != null && group.Description.Length > 0) {
                group.Name += " (" + group.Description + ")";
            }
        }

        /// <summary>
        /// Every property gets its name and main condition names set. Some data types also name
        /// conditions in their nested settings, and "Grouping Level" recurses so that child
        /// properties at any depth are named as well.
        /// </summary>
        private void PropertyConfigurationModification(Vault vault, AutomaticValueProperty prop)
        {
            SetPropertyName(vault, prop);
            conditionFunctionality.SetConditionNames(vault, prop.Condition);
            switch (prop.DataType) {
                case "Filter Lookup Values":
                    if (prop.FilteringRules != null) {
                        conditionFunctionality.SetConditionNames(vault, prop.FilteringRules.Condition);
                        break;
                    } else {
                        break;
                    }
                case "Values From MSLU":
                    if (prop.ValuesFromMSLU != null) {
                        conditionFunctionality.SetConditionNames(vault, prop.ValuesFromMSLU.ConditionsForListedObject);
                        break;
                    }
                    else {
                        break;
                    }
                case "History":
                    if (prop.History?.ConditionsForSourceVersion?.Count > 0) {
                        conditionFunctionality.SetConditionNames(vault, prop.History.ConditionsForSourceVersion);
                        break;
                    }
                    else {
                        break;
                    }
                case "Grouping Level":
                    if (prop.Properties != null && prop.Properties.Count > 0) {
                        foreach (AutomaticValueProperty property in prop.Properties) {
                            PropertyConfigurationModification(vault, property);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts with the target property's name plus ": " when that definition can be read,
        /// otherwise with an empty prefix, then appends a label for the data type and finally the
        /// description. For example, a target "Total" with "Calculate Expression" and an empty
        /// expression gives "Total: Clear".
        /// </summary>
        private void SetPropertyName(Vault vault, AutomaticValueProperty prop)
        {
            if (prop == null)
                return;

            string name = "";
            if (prop.SetValueTo != null) {
                try {
                    name = propertyDefCache.GetPropertyDef((int)prop.SetValueTo).Name + ": ";
                }
                catch (Exception) { }
            }
            switch (prop.DataType) {
                case "Calculate Expression":
                    if (prop.Expression == null || prop.Expression == "") {
                        name += "Clear";
                    }
                    else {
                        name += "Calculation";
                    }
                    break;
                case "Period Length":
                    name += "Period Length";
                    break;
                case "Count Date Or Time":
                    name += "Count Time";
                    break;
                case "Filter Lookup Values":
                    name += "Filter Values";
                    break;
                case "Pick Substring":
                    if (prop.PickSubstring != null &&
                        prop.PickSubstring.SubStrings != null &&
                        prop.PickSubstring.SubStrings.Count > 0) {
                        // The SetValueTo prefix is discarded; the name instead lists every
                        // property the substrings are saved to, such as "A, B: Substring".
                        name = "";
                        foreach (SubString s in prop.PickSubstring.SubStrings) {
                            if (s.SaveSubStringTo != null) {
                                if (name != "")
                                    name += ", ";
                                var propertyDef = propertyDefCache.GetPropertyDef((int)s.SaveSubStringTo);
                                name += propertyDef.Name;
                            }
                        }
                        if (name != "")
                            name += ": ";
                    }
                    name += "Substring";
                    break;
                case "Search Objects":
                    name += "Search Objects";
                    break;
                case "Remove Property":
                    name += "Remove";
                    break;
                case "Values From MSLU":
                    name += "From MSLU";
                    break;
                case "Set Static Values":
                    name += "Set Static Value";
                    break;
                case "Send Email":
                    name += "Send Email";
                    break;
                case "Grouping Level":
                    // Grouping levels ignore the target-property prefix and use only the group
                    // name.
                    name = prop.GroupName == null || prop.GroupName == "" ?"Group":prop.GroupName + " Group";
                    break;
                case "Convert Date":
                    name += "Convert Date";
                    break;
                case "Order Lookup Values":
                    name += "Order";
                    break;
                case "History":
                    if (prop.History != null &&
                        prop.History.PropertyMappings != null &&
                        prop.History.PropertyMappings.Count > 0) {
                        // As with substrings, the prefix is replaced by the list of history target
                        // properties, and any that cannot be found add no text.
                        name = "";
                        foreach (PropertyMapping pm in prop.History.PropertyMappings) {
                            if (pm.TargetProperty != null) {
                                if (name != "")
                                    name += ", ";
                                var propertyDef = propertyDefCache.GetPropertyDef(pm.TargetProperty.ID);
                                name += propertyDef?.Name;
                            }
                        }
                        if (name != "")
                            name += ": ";
                    }
                    name += "From History";
                    break;
                case "Create Object":
                    name = "Create Object: ";
                    if (prop.CreateObject != null) {
                        if (prop.CreateObject.CreateAsCopy) {
                            // A GUID source is resolved to the object's current title, type and
                            // display ID. If that lookup fails, the GUID is shown instead. A
                            // source that is not a GUID has its placeholders replaced with
                            // property names.
                            if (prop.CreateObject.SourceObject.IsGUID()) {
                                try {
                                    ObjID src = vault.ObjectOperations.GetObjIDByGUID(prop.CreateObject.SourceObject);
                                    var srcObj = new MFiles.VAF.Common.ObjVerEx(vault, src.Type, src.ID);
                                    name += $"Copy of \"{srcObj.Title}\" [{srcObj.Type}-{srcObj.Info.DisplayID}]";
                                }
                                catch (Exception) {
                                    name += "Copy of Unknown object (GUID: " + prop.CreateObject.SourceObject + ")";
                                }
                            }
                            else {
                                name += "Copy of " + prop.CreateObject.SourceObject.ReplacePlaceholdersWithPropertyDefNames(vault);
                            }
                        }
                        else {
                            if (prop.CreateObject.ObjectType != null) {
                                ObjType t = vault.ObjectTypeOperations.GetObjectType(prop.CreateObject.ObjectType.ID);
                                name += t.NamePlural;
                            }
                        }
                    }
                    break;
                case "File Operation":
                    name = "File Operation: ";
                    // Only the prefix/postfix operation gets a label; every other operation type
                    // keeps just "File Operation: ".
                    if (prop.FileOperation != null && prop.FileOperation.OperationType == FileOperationType.PrefixPostfix) {
                        name += "Prefix / Postfix";
                    }
                    break;
                default: break;
            }
            if (prop.Description != null && prop.Description.Length > 0) {
                name += " (" + prop.Description + ")";
            }
            prop.Name = name;
        }

        /// <summary>
        /// Calculations run before errors are collected, so error cases see the newly calculated
        /// values. For check-out, delete and destroy events ShouldCalculate is false, so only the
        /// error cases are checked.
        /// </summary>
        private void HandleGroup(MFiles.VAF.Common.EventHandlerEnvironment env, ClassWithCalculatedProperties cl, ObjectsToUpdate objsToUpdate)
        {
            if (cl.Properties != null && ShouldCalculate(env.ObjVerEx.Version, env.EventType, cl.EventHandlerForPropertyCalculation)) {
                foreach (AutomaticValueProperty prop in cl.Properties) {
                    UpdateProperty(env, prop);
                }
            }
            new RiseErrorMessage().CollectErrors(env, cl);
            if (cl.ObjectsToUpdate != null && ShouldCalculate(env.ObjVerEx.Version, env.EventType, cl.EventHandlerForPropertyCalculation)) {
                foreach (RelatedObjectsToUpdate objectsToUpdate in cl.ObjectsToUpdate) {
                    RelatedObjectUpdater.UpdateRelatedObjects(env, objectsToUpdate, objsToUpdate);
                }
            }
        }

        /// <summary>
        /// Version 1 is excluded from BeforeCheckInChanges, so a new object's first version is
        /// handled in the create-finalize event instead. For the block events, a group is used only
        /// if at least one of its error cases blocks that action. Any other event type handles
        /// every group.
        /// </summary>
        static private bool ShouldHandleGroup(int version , MFEventHandlerType eventType, ClassWithCalculatedProperties CalculationGroup)
        {
            switch (eventType){
                case MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize:
                    return CalculationGroup.EventHandlerForPropertyCalculation == "BeforeCheckInChanges";
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChanges:
                    return version > 1 && CalculationGroup.EventHandlerForPropertyCalculation == "BeforeCheckInChanges";
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize:
                    return CalculationGroup.EventHandlerForPropertyCalculation == "BeforeCheckInChangesFinalize";
                case MFEventHandlerType.MFEventHandlerBeforeCheckOut:
                    return CalculationGroup.ErrorCases.Exists(x => x.BlockCheckOut == true);
                case MFEventHandlerType.MFEventHandlerBeforeDeleteObject:
                    return CalculationGroup.ErrorCases.Exists(x => x.BlockDelete == true);
                case MFEventHandlerType.MFEventHandlerBeforeDestroyObject:
                    return CalculationGroup.ErrorCases.Exists(x => x.BlockDestroy == true);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns true only for the create-finalize and two check-in event types.
        /// </summary>
        static private bool ShouldCalculate(int version, MFEventHandlerType eventType, string eventHandlerForPropertyCalculation)
        {
            switch(eventType) {
                case MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize:
                    return true;
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChanges:
                    return true;
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Skips the property when its conditions do not match the current object. A configuration
        /// that yields no calculation is silently ignored. Each call builds a new
        /// ConditionFunctionality over the shared property definition cache.
        /// </summary>
        private void UpdateProperty(MFiles.VAF.Common.EventHandlerEnvironment env, AutomaticValueProperty prop)
        {
            if (env == null || prop == null)
                return;
            MFiles.VAF.Common.ObjVerEx curObj = env.ObjVerEx;
            if (!ConditionFunctionality.CheckConditions(out _, curObj, prop.Condition))
                return;
            ICalculation calc = Calculation.GetCalculationFromCalculatedPropertyConfig(
                new CommonCalculationSettings(vault, configuration, taskLauncher, prop, new ConditionFunctionality(propertyDefCache), prop.SetValueTo));
            calc?.Calculate(curObj);
        }
        #endregion
    }
}
