using System;
using System.Collections.Generic;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFilesAPI;

namespace PropertyCalculator
{
    /// <summary>
    /// "File Operation": changes the files of the saved object. The only operation, Prefix /
    /// Postfix, adds the expanded Prefix and Postfix to the title of each file.
    /// </summary>
    public class FileOperation : Calculation
    {
        private readonly FileOperationConfig fileOperation;

        public FileOperation(CommonCalculationSettings calculationSettings, FileOperationConfig fileOperation) : base(calculationSettings)
        {
            this.fileOperation = fileOperation;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (fileOperation == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "File Operation",
                    "Section needs to be filled.");
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || fileOperation == null)
            {
                Logger.Error($"Configurations are invalid. File operation settings are missing.");
                return;
            }

            switch (fileOperation.OperationType)
            {
                case FileOperationType.PrefixPostfix:
                    AddPrefixAndPostfix(obj);
                    break;
                default:
                    Logger.Error($"File operation {fileOperation.OperationType} is not supported.");
                    break;
            }
        }

        /// <summary>
        /// Prefix and Postfix are expanded on the object with missing values hidden. Unless
        /// AlwaysAddPrefixAndPostfix is set, a title that already starts with the prefix (or ends
        /// with the postfix) does not get it again, so saving the object again changes nothing.
        /// For example, prefix "APO-" turns "Plan" into "APO-Plan" once.
        /// </summary>
        private void AddPrefixAndPostfix(ObjVerEx obj)
        {
            string prefix = ExpandPlaceholderText(obj, fileOperation.Prefix);
            string postfix = ExpandPlaceholderText(obj, fileOperation.Postfix);

            if (prefix == "" && postfix == "")
                return;

            // The files of the version being saved; they can be renamed only while it is checked
            // out, as it is in the event handlers.
            ObjectFiles files = obj.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(obj.ObjVer);
            foreach (ObjectFile file in files)
            {
                string title = file.Title ?? "";
                string newTitle = title;

                if (prefix != "" && (fileOperation.AlwaysAddPrefixAndPostfix || !title.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    newTitle = prefix + newTitle;
                }

                if (postfix != "" && (fileOperation.AlwaysAddPrefixAndPostfix || !title.EndsWith(postfix, StringComparison.Ordinal)))
                {
                    newTitle = newTitle + postfix;
                }

                // The extension is kept: "Plan.txt" with prefix "APO-" becomes "APO-Plan.txt".
                if (newTitle != title)
                {
                    obj.Vault.ObjectFileOperations.RenameFile(obj.ObjVer, file.FileVer, newTitle, file.Extension, true);
                }
            }
        }

        private static string ExpandPlaceholderText(ObjVerEx obj, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            var settings = new PlaceholderTemplateSettings
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = CommandProviders.GetDefaultProviders()
            };

            return obj.ExpandPlaceholders(text, settings).Text ?? "";
        }
    }
}
