/*
 * Splits a text built from placeholders on the object into pieces, using a list of regular
 * expressions, and writes each piece to its own property. The pieces are taken in list order from
 * one working string that can shrink after each piece when removal is enabled, so later patterns
 * see only what earlier ones left. A failure stops the remaining pieces and is handled according
 * to the configured error mode.
 */
using System;
using MFiles.VAF.Common;
using MFilesAPI;
using MFiles.VAF.Configuration;
using MFiles.VAF;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace PropertyCalculator
{
    public class PickSubStringsCalculation : Calculation
    {
        private readonly PickSubStringsCalculationConfig confs;

        public PickSubStringsCalculation(CommonCalculationSettings calculationSettings, PickSubStringsCalculationConfig confs) : base(calculationSettings)
        {
            this.confs = confs;
        }       

        /// <summary>
        /// No configuration findings are reported; problems surface only when Calculate runs.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            yield break;
        }

        public override void Calculate(ObjVerEx obj)
        {            
            if (obj == null || confs == null)
            {
                Logger.Error($"Substring configurations are invalid. '{confs?.PickSubstringsFrom} '");
                return;
            }
            // This case is only logged; execution still continues to the expansion below.
            if (confs.PickSubstringsFrom == null || confs.PickSubstringsFrom == "")
            {
                Logger.Error($"Substring configurations are invalid. Pick Substrings from cannot be empty.'");
            }

            try
            {
                // Holds the working string; when the expansion gives null or empty text nothing is
                // written.
                var mainString = obj.ExpandPlaceholderText(confs.PickSubstringsFrom, true, false);
                if (mainString == null || mainString == "")
                    return;

                if (confs.SubStrings != null && confs.SubStrings.Count > 0)
                {
                    foreach (SubString subString in confs.SubStrings)
                    {
                        if (subString.RegExp != null && subString.RegExp != "")
                        {
                            // The pattern may contain placeholders itself, so it is expanded
                            // against the object before it is compiled.
                            var regExp = obj.ExpandPlaceholderText(subString.RegExp, true, false);
                            if (regExp == null || regExp == "")
                            {
                                throw new Exception("RegExp cannot be empty.");                                
                            }
                            var reg = new Regex(regExp);                            
                            var m = reg.Match(mainString);                            
                            // The throw lands in the catch below, so substrings after this one are
                            // skipped while those already written stay set.
                            if (!m.Success)
                            {
                                throw new Exception("There is no matches for set pattern.");
                            }
                            var newString = "";
                            // A ConditionType matching neither case leaves newString empty, and
                            // that empty text is still written to the target.
                            switch (subString.ConditionType)
                            {
                                // Example: working string ABC-123 with pattern - matches at index
                                // 3, so ABC is picked and, with removal on, the working string
                                // becomes -123 for the next substring.
                                case "Pick text until RegExp":
                                    newString = mainString.Substring(0, m.Index);
                                    if (confs.RemoveSubstringFromMainString)
                                    {
                                        mainString = mainString.Remove(0, newString.Length);
                                    }
                                    break;
                                case "Pick first founded RegExp":
                                    if (subString.PickOnlySubexpression)
                                    {
                                        // Takes the named group value; a pattern without that
                                        // group gives an empty string, and the removal below then
                                        // removes nothing.
                                        newString = m.Groups["value"].Value;
                                        if (confs.RemoveSubstringFromMainString)
                                        {
                                            mainString = mainString.Remove(m.Groups["value"].Index, m.Groups["value"].Length);
                                        }
                                    }
                                    else
                                    {
                                        newString = mainString.Substring(m.Index, m.Length);
                                        if (confs.RemoveSubstringFromMainString)
                                        {
                                            mainString = mainString.Remove(m.Index, m.Length);
                                        }
                                    }

                                    break;
                            }

                            if (subString.SaveSubStringTo != null)
                            {

                                var targetPropertyDef = PropertyDefCache.GetPropertyDef(subString.SaveSubStringTo);

                                obj.SetProperty(targetPropertyDef.ID, targetPropertyDef.DataType, newString);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error mode is compared as exact text: the user message replaces the original
                // exception, the log mode records it, and any other value drops the error
                // silently.
                if (confs.InErrorCase == "Show error for user")
                {
                    throw new Exception(confs.ErrorMessageForUser);
                }
                else if (confs.InErrorCase == "Write error to log")
                {
                    Logger.Error(e, $"Substrings cannot be created from following string: {confs.PickSubstringsFrom}");
                }
            }
        }
    }
}
