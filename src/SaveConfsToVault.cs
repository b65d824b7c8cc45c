/*
 * Copies a configuration JSON string into the file of a vault object when configuration history is
 * activated. SaveToVault picks the target object GUID, either from the pairs whose VaultGuid
 * matches the current vault or from the single ObjGUID. AddConfsToObject then resolves that GUID,
 * checks the object out, replaces its file content and checks it in. Failures are logged rather
 * than thrown, so a caller's save never fails because of the history copy.
 */
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.IO;
using static PropertyCalculator.Constants;
using MFiles.VAF.Extensions;

namespace PropertyCalculator
{
    public class SaveConfsToVault
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(SaveConfsToVault));
        private readonly Vault vault;

        public SaveConfsToVault(Vault vault)
        {
            this.vault = vault;
        }
        public void SaveToVault(string confJSON, ConfigurationHistory confHistory)
        {
            if (confHistory == null || !confHistory.Activated)
                return;

            if (confHistory.UseVaultSpesificSettings)
            {
                if (confHistory.ObjGUIDsbyVault != null && confHistory.ObjGUIDsbyVault.Count > 0)
                { 
                    foreach(var pair in confHistory.ObjGUIDsbyVault)
                    {
                        // The match is an exact, case-sensitive string comparison with GetGUID.
                        // Each matching pair triggers its own save, and when none matches nothing
                        // is saved or logged.
                        if(pair.VaultGuid == vault.GetGUID())
                            AddConfsToObject(confJSON, pair.ObjGUID);
                    }
                }
                else
                {
                    logger.Error($"Configurations cannot be saved to vault. Configurations are invalid.");
                    return;
                }
            }
            else
            {
                AddConfsToObject(confJSON, confHistory.ObjGUID);
            }
        }

        private void AddConfsToObject(string confJSON, string objGUID)
        {
            try
            {
                ObjID objID = null;
                try
                {
                    objID = vault.ObjectOperations.GetObjIDByGUID(objGUID);
                }
                catch(Exception e)
                {
                    logger.Error(e, $"Configuration cannot be saved to object in vault. Given GUID does not exist.");
                    return;
                }

                if (objID == null)
                {
                    logger.Error($"Configuration cannot be saved to object in vault. Given GUID does not exist.");
                    return;
                }
                ObjVerEx confObject = new ObjVerEx(vault, objID.Type, objID.ID);

                try
                {
                    // An object that is already checked out is left alone, so that checkout is not
                    // disturbed.
                    if (!confObject.Info.ObjectCheckedOut)
                        confObject.CheckOut();
                    else
                    {
                        logger.Error($"Configuration object ({confObject.Title}) is already checked out. Configuration is not saved to object.");
                        return;
                    }
                }
                catch(Exception e)
                {
                    logger.Error(e, $"Configuration object ({confObject.Title}) cannot be checked out.");
                    return;
                }

                try
                {
                    // The writer is flushed and the stream rewound so ReplaceFileContent reads the
                    // whole JSON from the start. StreamWriter writes UTF-8 by default.
                    MemoryStream stream = new MemoryStream();
                    StreamWriter writer = new StreamWriter(stream);
                    writer.Write(confJSON);
                    writer.Flush();
                    stream.Position = 0;
                    confObject.ReplaceFileContent(stream);
                    stream.Dispose();
                }
                catch (Exception e)
                {
                    // A failed replace is only logged, and the check-in still runs.
                    logger.Error(e, $"Replacing txt file failed for Configuration object({confObject.Title}).");
                }

                try
                {
                    confObject.CheckIn();
                }
                catch(Exception e)
                {
                    logger.Error(e, $"Configuration object ({confObject.Title}) cannot be checked in. Please verify that all mandatory properties are filled.");
                    // Undoing the checkout keeps the object from being left checked out after a
                    // failed check-in, for example when mandatory properties are empty.
                    confObject.ForceUndoCheckout();
                    return;
                }

            }
            catch (Exception e)
            {
                // Catches anything not handled above, such as failures when building the ObjVerEx
                // or reading its info.
                logger.Error(e, $"Saving configuration to vault failed. Please check that configuration object is checked in to vault and that all mandatory properties are filled.");
            }

        }
    }
}
