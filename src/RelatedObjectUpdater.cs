/*
 * Finds the objects related to a changed object, queues those that meet the configured conditions
 * for update, and writes display names into the configuration. UpdateRelatedObjects first checks
 * the triggering object's conditions. It then collects references, either through a property on
 * this object or from objects that point back to it. It filters them by the related object's own
 * conditions and hands the rest to an ObjectsToUpdate collection.
 * RelatedObjectConfigurationModification prepares the configuration by writing a readable label
 * and the condition names into it.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using System;
using System.Collections.Generic;

namespace PropertyCalculator
{
    public class RelatedObjectUpdater
    {
        #region ValidateConfiguration

        /// <summary>
        /// Yields no findings, so every related-object configuration passes validation.
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateRelatedObjectsToUpdate(RelatedObjectsToUpdate objectToUpdate)
        {
            yield break;
        }
        
        #endregion

        #region DataManagement
        /// <summary>
        /// Writes the label first, then the names for the outer condition and, when a related
        /// object is set, for its own condition; a null configuration is left untouched.
        /// </summary>
        public static void RelatedObjectConfigurationModification(Vault vault, RelatedObjectsToUpdate relatedObjects, ConditionFunctionality conditionFunctionality)
        {
            if (relatedObjects == null)
                return;

            SetNameForRelatedObject(vault, relatedObjects);
            
            conditionFunctionality.SetConditionNames(vault, relatedObjects.Condition);
            if (relatedObjects.RelatedObject != null)
            {
                conditionFunctionality.SetConditionNames(vault, relatedObjects.RelatedObject.Condition);
            }
        }

        private static void SetNameForRelatedObject(Vault vault, RelatedObjectsToUpdate relatedObjects)
        {
            if (relatedObjects.RelatedObject == null)
            {
                relatedObjects.Name = "Not Set";
                return;
            }

            // The label reads "object type, class, reference property"; a missing part leaves its
            // slot empty but keeps the separator, e.g. "Document, , Customer".
            string name = "";

            try
            {
                if (relatedObjects.RelatedObject.ObjType != null)
                {
                    var objType = vault.ObjectTypeOperations.GetObjectType(relatedObjects.RelatedObject.ObjType.ID);
                    name += objType.NameSingular;
                }
                name += ", ";

                if (relatedObjects.RelatedObject.Class != null)
                {
                    var objClass = vault.ClassOperations.GetObjectClass((int)relatedObjects.RelatedObject.Class);
                    name += objClass.Name;
                }
                name += ", ";

                if (relatedObjects.RelatedObject.ReferenceProperty != null)
                {
                    var pd = PropertyDefCache.GetCache(vault, false).GetPropertyDef(relatedObjects.RelatedObject.ReferenceProperty.ID);
                    name += pd.Name;
                }
            }
            catch (Exception)
            {
                // Any failed lookup replaces the whole label, including parts already built.
                name = "Error";
            }

            relatedObjects.Name = name;
        }
        #endregion

        #region UpdateRelatedObjects
        public static void UpdateRelatedObjects(EventHandlerEnvironment env, RelatedObjectsToUpdate conf, ObjectsToUpdate objsToUpdate)
        {
            if (env == null || conf == null || conf.RelatedObject == null)
                return;

            ObjVerEx obj = env.ObjVerEx;

            // Conditions on the triggering object gate the whole update; when they fail, no
            // references are read.
            if (!ConditionFunctionality.CheckConditions(out _, obj, conf.Condition))
                return;

            List<ObjVerEx> refs;
            // Only the exact value "Direct" reads the reference property on this object; any other
            // value, including null, looks for objects of the given type and class that point
            // here.
            if (conf.RelatedObject.ReferenceType != null && conf.RelatedObject.ReferenceType == "Direct")
            {
                refs = obj.GetDirectReferences(conf.RelatedObject.ReferenceProperty,
                                                        false,
                                                        true);


                // Adding the previous version's references lets objects just removed from the
                // lookup be updated too.
                if (conf.RelatedObject.UpdateDeletedLookups && obj.PreviousVersion != null)
                {
                    var prevObj = obj.PreviousVersion.GetDirectReferences(conf.RelatedObject.ReferenceProperty, false, true);

                    if ((prevObj != null) && prevObj.Count > 0)
                    {
                        refs.AddRange(prevObj);
                    }
                }
            }
            else
            {
                refs = obj.GetIndirectReferences(conf.RelatedObject.ReferenceProperty, conf.RelatedObject.ObjType, conf.RelatedObject.Class);
            }

            if (refs == null)
                return;

            var trueRefs = new List<ObjVerEx>();

            foreach (var r in refs)
            {
                // Each candidate is checked against the related object's conditions, with the
                // triggering object passed along.
                if (ConditionFunctionality.CheckConditions(out _, r, conf.RelatedObject.Condition, obj))
                    trueRefs.Add(r);
            }

            if (trueRefs.Count > 0)
            {
                // Nothing is queued when no candidate passes.
                objsToUpdate.AddObjects(trueRefs, conf.UpdateImmediately);
            }
        }
        #endregion
    }
}
