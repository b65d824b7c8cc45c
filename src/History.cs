/*
 * Fills properties of the object being saved from earlier versions of that same object. Calculate
 * clears every mapped target, then walks back through previous versions from the newest, checking
 * each against the source-version conditions. A matching version may have its files copied in, has
 * its mapped values expanded from placeholders and written to the targets, and is recorded as a
 * reference. The walk stops at the first match unless all matching versions are wanted, and
 * Validate flags option combinations that this accumulation cannot honour.
 */
using System;
using System.Linq;
using MFilesAPI;
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace PropertyCalculator
{
    public class History : Calculation
    {
        /// <summary>
        /// Supplies the conditions, property mappings and flags that steer every method of this
        /// class.
        /// </summary>
        private readonly HistoryConfiguration historyConfiguration;
        public History(CommonCalculationSettings calculationSettings,
            HistoryConfiguration configuration): base(calculationSettings)
        {
            historyConfiguration = configuration;
        }
        /// <summary>
        /// Example: current version 6 with earlier versions 5, 4 and 3, where 4 and 3 match;
        /// single-match mode copies only from 4 and stops, all-matching mode copies from 4 and then
        /// from 3.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            var prevVersion = obj.PreviousVersion;
            var matchFound = false;
            // Targets are emptied first, so values from an earlier save do not survive a run
            // without a match, and the merging writes below start from empty.
            ClearTargetProperties(obj);
            
            while (prevVersion != null)
            {
                // Only the boolean result decides whether this version is a source; the out value
                // is discarded.
                var conditionsFound = ConditionFunctionality.CheckConditions(out _, prevVersion, historyConfiguration.ConditionsForSourceVersion);
                if (conditionsFound)
                {
                    matchFound = true;
                    // Files are copied only in single-match mode, where exactly one version is
                    // used; Validate reports the pairing with all-matching mode as an error.
                    if (historyConfiguration.ReplaceFiles && !historyConfiguration.CopyFromAllMatchingVersions)
                    {
                        ReplaceFiles(obj, prevVersion);
                    }
                    CopyPropertiesFromHistory(obj, prevVersion);
                    AddReferenceToSourceVersion(obj, prevVersion);
                    
                    // Without this break the loop moves on to older versions, and each further
                    // match adds to the lookup and multi-line targets.
                    if (!historyConfiguration.CopyFromAllMatchingVersions)
                    {
                        break;
                    }
                }
                prevVersion = prevVersion.PreviousVersion;
            }

            // The check comes after the whole walk, so it also throws when the object has no
            // previous version at all.
            if (historyConfiguration.ThrowException && !matchFound)
            {
                throw new Exception(historyConfiguration.ErrorText);
            }          
        }

        /// <summary>
        /// Records which version served as source in the property named by SourceVersionReference;
        /// data types other than lookups and multi-line text are ignored.
        /// </summary>
        private void AddReferenceToSourceVersion(ObjVerEx obj, ObjVerEx previousVersion)
        {
            if (historyConfiguration.SourceVersionReference == null)
                return;

            var propDef = PropertyDefCache.GetPropertyDef(historyConfiguration.SourceVersionReference);
            switch (propDef.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:
                // HasLookup compares only the object ID, which every version of this object
                // shares, so once one version is referenced later matches add nothing here.
                if (!obj.HasLookup(historyConfiguration.SourceVersionReference, previousVersion.ObjVer.ID))
                {
                    obj.AddLookup(historyConfiguration.SourceVersionReference, previousVersion.ObjVer, true);
                }

                break;

                case MFDataType.MFDatatypeMultiLineText:
                var sb = new System.Text.StringBuilder(obj.GetPropertyText(historyConfiguration.SourceVersionReference));
                sb.AppendLine($"{previousVersion.Version}");
                obj.SetProperty(historyConfiguration.SourceVersionReference, MFDataType.MFDatatypeMultiLineText, sb.ToString());
                break;

                default:
                break;
            }
        }

        /// <summary>
        /// Mappings whose target definition is not found are skipped; a set source version
        /// reference is cleared too, so references from a previous run are dropped.
        /// </summary>
        private void ClearTargetProperties(ObjVerEx obj)
        {
            historyConfiguration.PropertyMappings.ForEach(mapping =>
            {
                var targetPropertyDef = PropertyDefCache.GetPropertyDef(mapping.TargetProperty);
                if (targetPropertyDef != null)
                    obj.SetProperty(mapping.TargetProperty, targetPropertyDef.DataType, null);
            });
            if (historyConfiguration.SourceVersionReference != null)
            {
                var SourceVersionPropertyDef = PropertyDefCache.GetPropertyDef(historyConfiguration.SourceVersionReference);
                obj.SetProperty(historyConfiguration.SourceVersionReference, SourceVersionPropertyDef.DataType, null);
            }                
        }

        private void ReplaceFiles(ObjVerEx obj, ObjVerEx sourceVersion)
        {
            ObjectFiles objectFilesWin = obj.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(obj.ObjVer);
            // SaveProperty stores the single-file flag as false at once, so the object may hold no
            // files, or several, while its files are swapped.
            obj.SaveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, false); // https://www.m-files.com/API_doc/properties-29690248.html
            foreach (ObjectFile objectFile in objectFilesWin)
            {
                obj.Vault.ObjectFileOperations.RemoveFile(obj.ObjVer, objectFile.FileVer);

            }
            foreach(ObjectFile objectFile in sourceVersion.Info.Files)
            {
                using (var fileStream = objectFile.OpenRead(obj.Vault))
                {
                    obj.Vault.ObjectFileOperations.AddFile(obj.ObjVer, obj.Vault, objectFile.Title, objectFile.Extension, fileStream);                
                }
            }
            // SetProperty, unlike the SaveProperty above, only changes the pending properties,
            // giving the object the source version's single-file flag.
            obj.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, sourceVersion.Info.SingleFile);
        }

        /// <summary>
        /// Each SourceProperty is a placeholder expression evaluated on the source version and
        /// converted to the target's data type; a failed conversion skips the write, so that target
        /// stays cleared.
        /// </summary>
        private void CopyPropertiesFromHistory(ObjVerEx obj, ObjVerEx sourceVersion)
        {
            historyConfiguration.PropertyMappings.ForEach(mapping =>
            {
                var targetPropertyDef = PropertyDefCache.GetPropertyDef(mapping.TargetProperty);
                if (targetPropertyDef != null && TryGetPropertyFromPlaceholders(sourceVersion, targetPropertyDef.DataType, mapping.SourceProperty, out var sourceValue))
                {
                    UpdateProperty(obj, mapping.TargetProperty, sourceValue);
                }
            });
        }

        /// <summary>
        /// Returns false when conversion fails, leaving propVal null. Boolean, date, time, floating
        /// and integer targets need exactly one expanded value, so an empty expansion or two values
        /// fail; data types not named in the switch fail as well.
        /// </summary>
        private static bool TryGetPropertyFromPlaceholders(ObjVerEx sourceVersion, MFDataType dataType, string sourceProperty, out TypedValue propVal)
        {
            propVal = null;
            switch (dataType)
            {
                case MFDataType.MFDatatypeBoolean:
                    var boolList = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<bool>().ToList();
                    if (boolList.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, boolList[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    var dateList = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<DateTime>().ToList();
                    if (dateList.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, dateList[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeFloating:
                    var doubleList = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<double>().ToList();
                    if (doubleList.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, doubleList[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                    // Integer64 targets are also read as Int32, so the value placed in the
                    // TypedValue is a 32-bit integer.
                    var integersList = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<Int32>().ToList();
                    if (integersList.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, integersList[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeLookup:
                    case MFDataType.MFDatatypeMultiSelectLookup:
                    var lookupList = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<Lookup>();
                    var lookups = new Lookups();
                    // A null or empty expansion fails; otherwise the expanded lookups are gathered
                    // into a Lookups collection.
                    if (lookupList != null && lookupList.Count() != 0)
                    {
                        lookups.AddRange(lookupList);
                        propVal = new TypedValue();
                        if (dataType == MFDataType.MFDatatypeLookup)
                        {
                            // The Lookups collection is indexed from 1, so this takes the first
                            // expanded lookup and drops any others for a single-select target.
                            propVal.SetValueToLookup(lookups[1]);
                        }
                        else
                        {
                            propVal.SetValueToMultiSelectLookup(lookups);
                        }
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    // Text targets always succeed, even when the expanded text is empty.
                    var textPlaceholder = sourceVersion.ExpandPlaceholderText(sourceProperty, true, false);
                    propVal = new TypedValue();
                    propVal.SetValue(dataType, textPlaceholder);
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Lookups and multi-line text are merged with what the target already holds, which lets
        /// all-matching mode gather values from several versions; other types are overwritten.
        /// </summary>
        private void UpdateProperty(ObjVerEx obj, MFIdentifier targetProperty, TypedValue value)
        {
            switch (value.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                foreach (var lookup in value.GetValueAsLookups())
                {
                    if (!obj.HasLookup(targetProperty, lookup.ToObjVer().ID))
                    {
                        obj.AddLookup(targetProperty, lookup.ToObjVer());
                    }
                }
                break;

                case MFDataType.MFDatatypeMultiLineText:
                var newText = "";
                // Example: the target holds X from version 5 and version 3 yields Y, so the result
                // is Y, a newline, then X; an empty new value leaves the existing text unchanged.
                if (value.DisplayValue != null && value.DisplayValue != "")
                {
                    newText = value.DisplayValue;
                }
                if (obj.HasValue(targetProperty))
                {
                    if (!String.IsNullOrEmpty(newText))
                    {
                        newText = newText + "\n";                        
                    }
                    newText = newText + obj.GetPropertyText(targetProperty);
                }
                obj.SetProperty(targetProperty, value.DataType, newText);
                break;
                default:
                if (value.IsNULL())
                {
                    obj.SetProperty(targetProperty, value.DataType, null);
                }
                else
                {
                    obj.SetProperty(targetProperty, value.DataType, value);
                }
                break;
            }
        }

        public override System.Collections.Generic.IEnumerable<ValidationFinding> Validate()
        {
            foreach (var propertyMapping in historyConfiguration.PropertyMappings)
            {
                if (propertyMapping.SourceProperty == null || propertyMapping.SourceProperty == "" || propertyMapping.TargetProperty == null)
                {
                    continue;
                }
                var targetPropertyDef = PropertyDefCache.GetPropertyDef(propertyMapping.TargetProperty);
                // Only multi-select lookup and multi-line text targets merge, so with all-matching
                // mode each older match overwrites any other target and the oldest matching
                // version wins.
                if (targetPropertyDef != null && targetPropertyDef.DataType != MFDataType.MFDatatypeMultiSelectLookup &&
                targetPropertyDef.DataType != MFDataType.MFDatatypeMultiLineText &&
                historyConfiguration.CopyFromAllMatchingVersions)
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning, "Source / target property mappings", "\"Copy values from all matching versions\" should be used only with multi-select lookup or multi line text properties as targets.");
                }
            }
            // Calculate never replaces files in all-matching mode, so this pairing is reported as
            // an error.
            if (historyConfiguration.CopyFromAllMatchingVersions && historyConfiguration.ReplaceFiles)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Replace files", "\"Replace files\" is not supported with \"Copy from all matching versions\".");
            }
            if (historyConfiguration.SourceVersionReference != null)
            {
                var targetPropertyDef = PropertyDefCache.GetPropertyDef(historyConfiguration.SourceVersionReference);
                // A lookup reference keeps at most one version, because every version shares the
                // object ID, so listing several sources needs a multi-line text property.
                if (historyConfiguration.CopyFromAllMatchingVersions && targetPropertyDef != null && targetPropertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Replace files", "\"Source Version reference\" should be a multi-line text property when the \"Copy values from all matching versions\" option is used.");
                }
            }               
        }
    }
}
