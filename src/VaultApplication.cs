/*
 * Runs a vault application that recalculates property values, creates objects in the background,
 * performs automatic state transitions and validates new value list items. Event handlers and the
 * configuration save build a CoreFunctionality whose TaskLauncher points at a task processor on
 * the same concurrent queue, so follow-up work happens in background jobs rather than inline. The
 * recurring job applies automatic object update rules, then processes queued objects through
 * QueueObjectUpdater, then runs state transitions. A static, lazily loaded list of all object
 * classes is shared by every entry point; each entry point refreshes it if it is older than two
 * minutes. StartApplication resets the timestamp so the first use after start reloads the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System.Text.RegularExpressions;
using System.Threading;
using MFiles.VAF.AppTasks;
using MFiles.VAF.MetadataCache;
using MFiles.VAF.Extensions.ExtensionMethods;
using Newtonsoft.Json.Linq;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions.Dashboards;
using MFilesAPI.Extensions;
using PropertyCalculator.Common;

namespace PropertyCalculator
{
    public class VaultApplication
        : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<Configuration>
    {
        /// <summary>
        /// The concurrent processing behavior lets jobs on this queue run in parallel, so the
        /// background operations below can overlap.
        /// </summary>
        [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
        public const string QueueId = "PropertyCalculator";
        /// <summary>
        /// The string values, not the constant names, are the task type keys that the TaskProcessor
        /// attributes and TaskLaunchers match on.
        /// </summary>
        public const string UpdateObjectsAndDoStatetransitions = "UpdateObjectsRecurringBackgroundOperation";
        public const string CreateObjectsBO = "CreateObjectsBO";
        public const string UpdateRelatedObjectNow = "UpdateRelatedObjectNow";
        /// <summary>
        /// UTC time of the last class list rebuild. It is static, so every instance shares it, and
        /// MinValue forces a rebuild on the next check.
        /// </summary>
        private static DateTime DTClassesUpdated = DateTime.MinValue;
        /// <summary>
        /// The class list is replaced wholesale on refresh. The vault is queried only when Value is
        /// first read.
        /// </summary>
        public static Lazy<List<ObjectClass>> allClasses { get; set; }
        /// <summary>
        /// Assigned in StartApplication, so it is null until the application has started.
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Runs in Multiple transaction mode and can be started by hand from the dashboard.
        /// Progress is reported at 0, 20, 99 and 100 percent.
        /// </summary>
        [TaskProcessor(QueueId, UpdateObjectsAndDoStatetransitions, TransactionMode = TransactionMode.Multiple)]
        [ShowOnDashboard("UpdateObjects", ShowRunCommand = true)]
        public void UpdateObjectsRecurringBackgroundOperation(ITaskProcessingJob<TaskDirective> job)
        {
            // With no configuration loaded, every stage is skipped, yet the job still reports 100
            // percent.
            if (Configuration != null)
            {
                UpdateInternalClassesCacheIfNeeded();
                TaskLauncher taskLauncher = new TaskLauncher(PermanentVault);

                if (Configuration.BgOperations != null
                    && Configuration.BgOperations.AutomaticObjectUpdates != null)
                {
                    job.Update(0, "Adding automatic object updates.");

                    try
                    {
                        AutomaticObjectUpdater automaticObjectUpdater = new AutomaticObjectUpdater(job.Vault);

                        bool flag;
                        List<string> warnings;
                        // This call passes the job, which the call in SaveConfiguration does not.
                        // The count and out values are not used here.
                        int count = automaticObjectUpdater.LaunchObjectUpdateRules(Configuration.BgOperations.AutomaticObjectUpdates, job.Vault, out flag, out warnings, job);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Checking automatic state transitions failed.");
                    }
                }
                // Each stage has its own try block, so a failure is logged and the later stages
                // still run.
                try
                {
                    job.Update(20, $"Starting updates for related objects.");
                    // The updater is built on the job's vault, but queued objects are processed
                    // against PermanentVault.
                    QueueObjectUpdater qou = new QueueObjectUpdater(job.Vault, Configuration);
                    qou.UpdateObjectsFromQueue(PermanentVault, job);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Updating objects failed.");
                }

                // State transitions run only when their section exists and is marked Activated.
                if (Configuration.BgOperations != null
                    && Configuration.BgOperations.StateTransitions != null
                    && Configuration.BgOperations.StateTransitions.Activated)
                {
                    job.Update(99, $"Checking automatic state transitions.");

                    try
                    {
                        CoreFunctionality coreFunctionality = new CoreFunctionality(PermanentVault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)));
                        coreFunctionality.LaunchStateTransitions(Configuration.BgOperations.StateTransitions, job);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Checking automatic state transitions failed.");
                    }
                }
            }

            job.Update(100, $"Operations finished.");
        }

        /// <summary>
        /// Processes the tasks that EventActions launches through its TaskLauncher. Isolated mode
        /// gives each task its own transaction.
        /// </summary>
        [TaskProcessor(QueueId, UpdateRelatedObjectNow, TransactionMode = TransactionMode.Isolated)]
        public void UpdateObjectBG(ITaskProcessingJob<UpdateObjectTaskDirective> job)
        {
            try
            {
                UpdateInternalClassesCacheIfNeeded();
                job.Update(0, $"Starting Background operation in a second.");
                // Waits one second before the object is read.
                Thread.Sleep(1000);
                job.Update(1, $"Background operation started.");

                job.Directive.TryGetObjID(out ObjID oIDIn);

                ObjVerEx ovex = new ObjVerEx(job.Vault, oIDIn.Type, oIDIn.ID);

                try
                {
                    if (Configuration != null
                        && Configuration.Settings != null
                        && Configuration.Settings.RelobjSettings != null)
                    {
                        // Example: with DisableImmediateUpdateIfModifiedIn = 30, an object last
                        // modified at 12:00:00 UTC and checked at 12:00:10 gives 12:00:10 <
                        // 12:00:30. The code then throws on purpose to jump into the catch, which
                        // queues the object instead of saving it now.
                        if (DateTime.UtcNow < ovex.Info.LastModifiedUtc.AddSeconds(Configuration.Settings.RelobjSettings.DisableImmediateUpdateIfModifiedIn))
                            throw new Exception();
                    }

                    // Saves the object's current properties back without supplying new values.
                    ovex.SaveProperties(null);

                    job.Update(100, $"Object ({ovex.Type}, {ovex.ID}) updated successfully.");
                }
                catch
                {
                    // Reached on the deliberate throw above or on any failed save. The object is
                    // recorded through PushToNVS for a later attempt, and an error is logged only
                    // if that push returns false.
                    ObjectsToUpdate objectsToUpdate = new ObjectsToUpdate();
                    objectsToUpdate.AddObjects(new List<ObjVerEx>() { ovex }, false);

                    if (!objectsToUpdate.PushToNVS(job.Vault))
                    {
                        logger.Error($"Updating the following object failed. ({ovex.Type}, {ovex.ID})");
                    }
                    else
                    {
                        job.Update(100, $"Object ({ovex.Type}, {ovex.ID}) pushed to NVS.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Object couldn't be updated. ");
            }
        }


        [TaskProcessor(QueueId, CreateObjectsBO, TransactionMode = TransactionMode.Multiple)]
        public void CreateObjectsBG(ITaskProcessingJob<CreateObjectTaskDirective> job)
        {
            try
            {
                UpdateInternalClassesCacheIfNeeded();
                // Waits five seconds before reading the object.
                job.Update(0, $"Starting Background operation in 5 seconds.");
                Thread.Sleep(5000);
                job.Update(1, $"Background operation started.");

                logger?.Info($"Starting to create object in background...");

                CreateObjectTaskDirective directive = job.Directive;

                directive.TryGetObjID(out ObjID oIDIn);

                ObjVerEx ovex = new ObjVerEx(job.Vault, oIDIn.Type, oIDIn.ID);

                logger?.Debug($"ObjID succesfully resolved.");

                // The directive carries its own creation settings, so these calls resolve the
                // aliases in them against the vault before the calculation uses them.
                CreateObjectsCalculationConfig cocc = directive.GetConfs();

                logger?.Debug($"CreateObjectsCalculationConfig succesfully resolved.");

                // Only ObjectType and the list references are null-checked. Each item inside the
                // lists is used without a null check.
                cocc.ObjectType?.Resolve(job.Vault, typeof(ObjType));
                logger?.Debug($"CreateObjectsCalculationConfig Object type succesfully resolved.");

                if (cocc.ValueCombinationsForSeparateObjects != null
                    && cocc.ValueCombinationsForSeparateObjects.Count > 0)
                {
                    foreach (ValueCombination v in cocc.ValueCombinationsForSeparateObjects)
                    {
                        v.PropertyValuesFrom.Resolve(job.Vault, typeof(PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ValueCombinationsForSeparateObjects PropertyValuesFrom ({v.PropertyValuesFrom.Alias}) succesfully resolved. ");
                        v.PropertyValueTo.Resolve(job.Vault, typeof(PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ValueCombinationsForSeparateObjects PropertyValueTo ({v.PropertyValueTo.Alias}) succesfully resolved. ");
                    }
                }

                if (cocc.ConditionsForDuplicateDetection != null
                    && cocc.ConditionsForDuplicateDetection.Count > 0)
                {
                    foreach (PropertyCondition pcon in cocc.ConditionsForDuplicateDetection)
                    {
                        pcon.SetValueTo.Resolve(job.Vault, typeof(PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ConditionsForDuplicateDetection SetValueTo ({pcon.SetValueTo.Alias}) succesfully resolved. ");
                    }
                }

                if (cocc.OtherPropertyValues != null
                    && cocc.OtherPropertyValues.Count > 0)
                {
                    foreach (PropertyCondition pcon in cocc.OtherPropertyValues)
                    {
                        pcon.SetValueTo.Resolve(job.Vault, typeof(PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig OtherPropertyValues SetValueTo ({pcon.SetValueTo.Alias}) succesfully resolved. ");
                    }
                }

                cocc.PropertiesToBeRemoved?.ForEach(p => p.Resolve(job.Vault, typeof(PropertyDef)));

                // This launcher is bound to the CreateObjectsBO task type, so any task it launches
                // is handled by this same processor.
                TaskLauncher taskLauncher = new TaskLauncher(PermanentVault, TaskManager, QueueId, CreateObjectsBO);
                CreateObjectCalculation coc = new CreateObjectCalculation(new CommonCalculationSettings(PermanentVault, Configuration, taskLauncher, null, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)), null), cocc, false, job);

                coc.Calculate(ovex);

                logger?.Info($"Object succesfully created ({ovex})");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Objects couldn't be created succesfully.");
            }
        }


        /// <summary>
        /// This one handler runs for all of these event types and decides from env what needs
        /// recalculating.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckOut)]
        public void EventActions(EventHandlerEnvironment env)
        {
            UpdateInternalClassesCacheIfNeeded();
            // The launcher is bound to UpdateRelatedObjectNow, so related-object updates started
            // from these events are processed later by UpdateObjectBG.
            TaskLauncher taskLauncher = new TaskLauncher(PermanentVault, TaskManager, QueueId, UpdateRelatedObjectNow);
            CoreFunctionality coreFunctionality = new CoreFunctionality(PermanentVault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)));
            // ValueUpdateNeeded receives the whole environment and decides from it what needs
            // recalculating for the event type that fired.
            coreFunctionality.ValueUpdateNeeded(env);
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewValueListItem)]
        public void ValueListItemValidation(EventHandlerEnvironment env)
        {
            // Only activated rules whose value list ID matches the new item are applied, and every
            // matching rule must pass. Rules with a null RegExp are skipped.
            if (Configuration?.ValuelistOperations?.ValuelistValidation != null)
            {
                foreach (var valuelistValidation in Configuration.ValuelistOperations.ValuelistValidation.Where(x => x.Activated && x.Valuelist?.ID == env.ValueListItem.ValueListID).ToList())
                {
                    if (valuelistValidation.RegExp != null)
                    {
                        // The pattern is not anchored by the code, so it only has to match
                        // somewhere in the name unless the configured expression uses ^ and $. For
                        // example, "^[A-Z]" rejects "abc", and the item is not created.
                        Regex regExp = new Regex(valuelistValidation.RegExp);

                        if (!regExp.IsMatch(env.ValueListItem.Name))
                        {
                            // Throwing from this before-event aborts the creation and shows the
                            // configured message.
                            throw new Exception(valuelistValidation.ValidationFailedMessage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs as an iterator, so nothing executes until the findings are enumerated. Null groups
        /// are skipped, and the base class findings are always returned last.
        /// </summary>
        protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, Configuration config)
        {
            if (config.Classes != null && config.Classes.Count > 0)
            {
                UpdateInternalClassesCacheIfNeeded();

                foreach (ClassWithCalculatedProperties group in config.Classes)
                {
                    if (group != null)
                    {
                        List<ValidationFinding> validationFindings = new List<ValidationFinding>();

                        try
                        {
                            TaskLauncher taskLauncher = new TaskLauncher(PermanentVault);

                            // The group comes from the config being validated, while
                            // CoreFunctionality is given the currently loaded Configuration.
                            validationFindings = new CoreFunctionality(vault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault))).ValidateGroup(vault, group).ToList();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Custom validation failed for {group.Name}.");
                            // A validation crash becomes one error finding, so the remaining
                            // groups are still validated.
                            validationFindings.Add(new ValidationFinding(ValidationFindingType.Error, "", $"Custom validation failed for {group.Name}"));
                        }

                        foreach (ValidationFinding vf in validationFindings)
                        {
                            // Prefixes each reference with the group name. For example, group
                            // "Invoices" with reference "Props" becomes "Invoices.Props".
                            yield return new ValidationFinding(vf.Type, $"{group.Name}.{vf.Reference}", vf.Description);
                        }
                    }
                }
            }

            foreach (ValidationFinding validationFinding in base.CustomValidation(vault, config))
            {
                yield return validationFinding;
            }
        }

        protected override void PopulateConfigurationObjects(Vault vault)
        {
            base.PopulateConfigurationObjects(vault);

            try
            {
                // Upgrade failures are logged but not rethrown, so configuration loading
                // continues.
                ConfigurationUpgrader.UpgradeConfigurations();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Upgrading configurations for new Property Calculator version failed.");
            }
        }

        protected override void StartApplication()
        {
            base.StartApplication();
            // Forces the class list to reload on first use after start.
            DTClassesUpdated = DateTime.MinValue;

            logger = LogManager.GetLogger(typeof(VaultApplication));
            logger.Info($"PropertyCalculator started. Process ID: {Process.GetCurrentProcess().Id} Vault: {PermanentVault.Name}");
        }

        public override void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            // The metadata cache is re-initialized first so the new configuration's aliases
            // resolve against current vault structure.
            UpdateVAFCache(context, clientOps);
            UpdateInternalClassesCacheIfNeeded();

            // From here on, Configuration is the newly submitted configuration; the steps below
            // modify it before it is stored.
            Configuration = ConfManager.SaveRedactedText(context, configuration);
            clientOps.UpdateDomain();

            // Logging the user is kept in its own try so missing session info cannot block the
            // save.
            try
            {
                string currentUserName = context.CurrentUserSessionInfo.AccountName;
                int currentUserID = context.CurrentUserID;

                logger.Info($"Property Calculator configurations changed by {currentUserName} ({currentUserID}).");
            }
            catch (Exception)
            {
                logger.Info($"Property Calculator configurations changed by unknown user.");
            }

            try
            {
                int c = 0;
                TaskLauncher taskLauncher = new TaskLauncher(PermanentVault);
                CoreFunctionality coreFunctionality = new CoreFunctionality(PermanentVault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)));
                bool addedObjects = false;

                if (Configuration.BgOperations != null
                    && Configuration.BgOperations.AutomaticObjectUpdates != null)
                {
                    AutomaticObjectUpdater automaticObjectUpdater = new AutomaticObjectUpdater(PermanentVault);

                    List<string> warnings;
                    // The count and addedObjects drive the message shown to the user after the
                    // save; the warnings are shown right away.
                    c = automaticObjectUpdater.LaunchObjectUpdateRules(Configuration.BgOperations.AutomaticObjectUpdates, context.Vault, out addedObjects, out warnings);
                    warnings?.ForEach(message => clientOps.ShowMessage(message));
                }

                if (Configuration.Classes != null)
                {
                    // Sorting by EventHandlerForPropertyCalculation is stable, so groups with
                    // equal values keep their relative order. The sorted list is what gets saved.
                    Configuration.Classes = Configuration.Classes.OrderBy(group => group.EventHandlerForPropertyCalculation).ToList();

                    foreach (ClassWithCalculatedProperties group in Configuration.Classes)
                    {
                        coreFunctionality.GroupConfigurationModification(context.Vault, group);
                    }

                }

                if (Configuration.BgOperations != null
                    && Configuration.BgOperations.StateTransitions != null)
                {
                    coreFunctionality.UpdateNamesInAutomaticStateTransitionConf(Configuration.BgOperations.StateTransitions);
                }

                // The configuration is serialized after the group and state transition calls, so
                // the stored JSON is the modified configuration rather than the submitted text.
                var json = new NewtonsoftJsonConvert().Serialize(Configuration);

                base.SaveConfiguration(context, json, clientOps); //Tallentaa

                if (Configuration.Settings != null)
                {
                    // Passes the serialized configuration along with the ConfHistory setting. It
                    // is skipped when Settings is null.
                    new SaveConfsToVault(PermanentVault).SaveToVault(json, Configuration.Settings.ConfHistory);
                }

                if (addedObjects)
                {
                    // Reloads the client domain before reporting how many objects were queued.
                    clientOps.ReloadDomain();
                    clientOps.ShowMessage(c.ToString() + " objects added to update queue.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Automatic values for configuration cannot be set.");
                // Rethrowing after logging makes the save fail visibly for the user.
                throw;
            }
        }

        protected override IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(Vault vault, IMetadataStructureCacheUpdate cache)
        {
            // Returns null, so no sink is supplied for metadata structure cache events.
            return null;
        }

        private void UpdateVAFCache(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                // Failures are logged and swallowed so the configuration save can proceed.
                ReinitializeMetadataStructureCache(PermanentVault);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Re-initializing metadata structure cache failed.");
            }
        }

        private void UpdateInternalClassesCacheIfNeeded()
        {
            // A rebuild is due when last update plus two minutes is earlier than now. For example,
            // if the list was updated at 10:00:00, a check at 10:01:30 keeps it and a check at
            // 10:02:01 rebuilds it.
            bool update = DTClassesUpdated.AddMinutes(2).CompareTo(DateTime.UtcNow) < 0;

            try
            {
                // Lazy keeps a thrown load exception and rethrows it on every read, so reading an
                // existing value here detects a failed load and forces a rebuild. When allClasses
                // is still null, the IsValueCreated access throws and is caught, which also forces
                // a rebuild.
                if (allClasses.IsValueCreated)
                {
                    _ = allClasses.Value;
                }
            }
            catch
            {
                update = true;
            }

            if (update)
            {
                allClasses = new Lazy<List<ObjectClass>>(() => PermanentVault.ClassOperations.GetAllObjectClasses().Cast<ObjectClass>().ToList());
                // The timestamp marks when the new Lazy was created, not when the vault was
                // actually queried.
                DTClassesUpdated = DateTime.UtcNow;
            }
        }
    }
}
