/*
 * Works through the object update queue kept in system-typed named-value storage, where each key
 * is "objtype,id" and each value is a queued timestamp. Each key is looked up in the permanent
 * vault, and objects that are not checked out have their properties saved again, while the
 * background job receives progress updates. A key is marked for removal when its object is
 * missing, when the save succeeds, or, unless optimization is disabled, when the object was
 * modified after the queued time. When a maximum is configured, processing stops after that many
 * keys. Marked keys are removed only if their stored value still equals the first read, so entries
 * re-queued meanwhile remain.
 */
using Newtonsoft.Json;
using MFiles.VAF.AppTasks;

using System;
using System.Collections.Generic;
using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using System.Globalization;
using MFiles.VAF.Common;
using MFiles.VAF.Extensions;
using Newtonsoft.Json.Linq;

namespace PropertyCalculator
{
    public class QueueObjectUpdater
    {
        /// <summary>
        /// Used for the queue reads and removals; the object search and saves go through the
        /// permanentVault argument instead.
        /// </summary>
        readonly Vault vault;
        readonly Configuration configuration;
        readonly ILogger logger;

        public QueueObjectUpdater(Vault vault, Configuration configuration)
        {
            this.vault = vault;
            this.configuration = configuration;
            this.logger = LogManager.GetLogger(typeof(QueueObjectUpdater));
        }

        /// <summary>
        /// Reads Update Queue from NVS, finds given objects and updates metadata on those objects if needed.
        /// </summary>
        /// <param name="permanentVault">Vault with necessary permissions.</param>
        public void UpdateObjectsFromQueue(Vault permanentVault, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            // Snapshot of the queue; its values are compared with a second read at the end to
            // detect re-queued entries.
            NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate);
            Strings keys = namedValues.Names;
            
            if (namedValues.Names.Count > 0)
            {
                logger.Info($"Updating objects. Amount: {namedValues.Names.Count}");
                List<string> removeKeys = new List<string>();
                // indeksi counts keys processed so far; countObjects is the progress denominator:
                // the configured maximum capped at the queue size, or 0 without settings.
                int indeksi = 0;
                int prosenttia = 0;
                int countObjects = 0;
                if (configuration?.Settings?.RelobjSettings != null)
                {
                    countObjects = configuration.Settings.RelobjSettings.MaxNumberOfObjectsToUpdate;
                }
                if (keys.Count < countObjects )
                {
                    countObjects = keys.Count;
                }

                foreach (string no in keys)
                {
                    // Percent is taken before the increment, e.g. with 3 of 10 done the fourth key
                    // reports 30.
                    prosenttia = countObjects > 0 ? 100 * indeksi / countObjects : 0;
                    hourlyBgProcess.Update(prosenttia, "Updating objects " + (++indeksi) + "/" + countObjects, null);
                    
                    try
                    {
                        // Splits at the first comma; a key without a comma makes Substring throw,
                        // the outer catch logs it and the key stays queued.
                        string objtype = no.Substring(0, no.IndexOf(','));
                        string objectId = no.Substring(no.IndexOf(',') + 1);

                        MFSearchBuilder builder = new MFSearchBuilder(permanentVault);
                        builder.ObjType(objtype);
                        builder.Object(objectId);
                        builder.Deleted(false);
                        List<ObjVerEx> objs = builder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 2, 60);

                        if (objs.Count == 0)
                        {
                            removeKeys.Add(no);
                            logger.Info($"Cannot find object. (Objtype: {objtype} ID: {objectId}) Object is removed from update queue and will not get the update if returned later.");
                        }
                        else if (objs.Count > 1)
                        {
                            // With several matches nothing is marked, so the key is retried on the
                            // next run.
                            logger.Error($"Error: Founded several objects with following conditions: Objtype: {objtype} ID: {objectId}");
                        }
                        else
                        {
                            if (objs[0].HasValue((int) MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified))
                            {
                                DateTime lastmod = (DateTime)objs[0].GetProperty((int) MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified).TypedValue.Value;
                                
                                if (configuration.Settings == null || configuration.Settings.RelobjSettings == null || !configuration.Settings.RelobjSettings.DisableOptimization)
                                {
                                    // Dropped without saving when the queued time is more than one
                                    // second before last modified: queued 12:00:00 and modified
                                    // 12:00:05 gives 12:00:00 < 12:00:04, so it is removed; queued
                                    // 12:00:04.5 is not below 12:00:04, so it is saved.
                                    if (DateTime.ParseExact(namedValues[no].ToString(), Constants.NVS_timeFormat, new CultureInfo("en-US")) < lastmod.AddSeconds(-1))
                                    {
                                        removeKeys.Add(no);
                                        // Repeats the limit check because continue skips the check
                                        // at the end of the loop body.
                                        if (indeksi >= configuration?.Settings?.RelobjSettings?.MaxNumberOfObjectsToUpdate)
                                            break;
                                        continue;
                                    }
                                }

                                // Checked-out objects are neither saved nor marked, so they stay
                                // queued for a later run.
                                if (!objs[0].Info.ObjectCheckedOut) {
                                    try
                                    {
                                        objs[0].SaveProperties();
                                        removeKeys.Add(no);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed save leaves the key unmarked, so the object is
                                        // tried again next time.
                                        logger.Error(ex, $"Updating properties failed for object. ObjType: {objtype} ID: {objectId}");
                                    }
                                }
                            }
                            else
                            {
                                logger.Error($"Object does not have last modified -value. ObjType: {objtype} ID: {objectId} ");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures in key parsing, the search or the timestamp parse land here and
                        // leave the key in the queue.
                        logger.Error(ex, $"Unspecified error while background process tries to find following object: {no}");
                    }


                    // The lifted comparison with a null maximum is false, so without settings
                    // every key is processed.
                    if (indeksi >= configuration?.Settings?.RelobjSettings?.MaxNumberOfObjectsToUpdate)
                    {
                        break;
                    }
                }

                if (removeKeys.Count > 0)
                {
                    // Second read taken just before removal, so values changed while the loop ran
                    // can be seen.
                    NamedValues NVSUpdateQueueNow = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate);
                    Strings keysToRemove = new StringsClass();

                    foreach (string no in removeKeys)
                    {
                        // A key whose timestamp changed since the first read was queued again, so
                        // it is kept for the next run.
                        if (namedValues[no].ToString() == NVSUpdateQueueNow[no].ToString())
                        {
                            keysToRemove.Add(-1, no);
                        }
                    }
                    try
                    {
                        vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate, keysToRemove);
                    }
                    catch (Exception ex)
                    {
                        // The keys remain in storage and are processed again on the next run.
                        logger.Error(ex, $"Removing keys from Update Queue failed.");
                    }
                }
            }
        }
    }
}
