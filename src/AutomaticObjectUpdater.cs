using System;
using System.Linq;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using MFilesAPI;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Core;
using MFiles.VAF.AppTasks;
using Newtonsoft.Json.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;

namespace PropertyCalculator
{
	/// <summary>
	/// Collects objects matched by the configured update rules and queues them in Named Value
	/// Storage for later processing.
	/// </summary>
	public class AutomaticObjectUpdater
	{
		readonly private ILogger logger;
		readonly private Vault vault;

		public AutomaticObjectUpdater(Vault vault) 
		{
			logger = LogManager.GetLogger(typeof(AutomaticObjectUpdater));
			this.vault = vault;
		}


		/// <summary>
		/// Launches object update rules.
		/// </summary>
		/// <param name="ObjectUpdateConfs">List of Object Update Rules</param>
		/// <param name="vault">MFiles vault</param>
		/// <param name="confEdited">Will be true if conf needs to be saved</param>
		/// <param name="messages">Possible error/warning messages</param>
		/// <param name="hourlyBgProcess">Recurring background job; null when the rules are not launched from it</param>
		/// <returns>Amount of objects to update</returns>
		public int LaunchObjectUpdateRules(List<AutomaticObjectUpdate_Confs> ObjectUpdateConfs, Vault vault, out bool confEdited, out List<string> messages, ITaskProcessingJob<TaskDirective> hourlyBgProcess = null)
		{
			// Counts the rules visited in this call, and is used only for progress reporting.
			int amountOfRulesHandles = 0;
			confEdited = false;
			messages = new List<string>();
			ObjectsToUpdate objectsToUpdate = new ObjectsToUpdate();
			if (ObjectUpdateConfs != null && ObjectUpdateConfs.Count > 0)
			{
				foreach (AutomaticObjectUpdate_Confs updateRule in ObjectUpdateConfs)
				{
					// A non-null hourly job marks this as a recurring run, so only rules whose
					// RecurringUpdate matches are handled.
					HandleObjectUpdateRule(updateRule, objectsToUpdate, vault, hourlyBgProcess != null, out string message);
					if (message != null)
					{
						messages.Add(message);
					}
					if(hourlyBgProcess != null)
					{
						amountOfRulesHandles++;
						// Rule handling is reported as the first fifth of the job's progress.
						// Example: 2 of 4 rules gives 100*2/20 = 10 percent. A null or empty list
						// never reaches this division.
						hourlyBgProcess.Update(100 * amountOfRulesHandles / (5 * ObjectUpdateConfs.Count), "Adding objects for automatic update.");
					}
				}
				// If the queue push fails, the method returns 0 before any one-time rule is
				// deactivated, so those rules run again on a later attempt.
				if (!objectsToUpdate.PushToNVS(vault))
				{
					logger.Error($"Automatic object update couldn't add objects to Named Value Storage. Trying again later.");
					return 0;                  
				}
				if(hourlyBgProcess == null)
				{
					// One-time rules of this vault are switched off only after a successful push.
					// confEdited tells the caller the configuration must be saved.
					foreach (AutomaticObjectUpdate_Confs updateRule in ObjectUpdateConfs.Where(x => x != null && !x.RecurringUpdate && x.Activated && RunInCurrentVault(x.Vaults)))
					{
						updateRule.Activated = false;
						confEdited = true;
					}
				}

				if (objectsToUpdate.ObjectsToNVSCount() > 0)
				{
					logger.Info($"Automatic object update added new objects to update queue. Amount of objects added: {objectsToUpdate.ObjectsToNVSCount()}");
				}
			}
			// Returns 0 for a null or empty rule list.
			return objectsToUpdate.ObjectsToNVSCount();
		}

		/// <summary>
		/// Method to launch a single Automatic Object Update rule.
		/// </summary>
		private void HandleObjectUpdateRule(AutomaticObjectUpdate_Confs updaterule, ObjectsToUpdate objectsToUpdate, Vault vault, bool recurringRules, out string message)
		{
			message = null;
			// Inactive rules, rules whose recurring flag does not match this run and rules limited
			// to other vaults are skipped, and message stays null.
			if (updaterule != null && updaterule.Activated && recurringRules == updaterule.RecurringUpdate && RunInCurrentVault(updaterule.Vaults))
			{
				MFSearchBuilder builder = null;
				if (updaterule.Conditions != null)
				{
					builder = new MFSearchBuilder(vault, updaterule.Conditions.ToApiObject(vault));
				}
				else
				{
					builder = new MFSearchBuilder(vault);
				}
				// ObjectType is dereferenced without a null check, so a rule needs an object type.
				builder.ObjType(updaterule.ObjectType.ID);
				builder.Deleted(false);

				// With no search conditions, this returns every non-deleted object of the type.
				List<ObjVerEx> updaterSearchResult = builder.FindEx(MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion);

				// Conditions check
				if (updaterule.FilteringConditions != null && updaterule.FilteringConditions.Count > 0)
				{
					// Only evaluation errors are counted, not objects that simply fail the
					// conditions. On the sixth error the rule is abandoned and nothing is queued.
					int conditionErrorCounter = 0; // if there are more than 5 errors, show error and return
					List<ObjVerEx> conditionMatchingList = new List<ObjVerEx>();
					foreach (ObjVerEx update in updaterSearchResult)
					{
						if (ConditionFunctionality.CheckConditions(out bool conditionError, update, updaterule.FilteringConditions))
						{
							conditionMatchingList.Add(update);
						}
						else if (conditionError)
						{
							conditionErrorCounter++;
							if (conditionErrorCounter > 5)
							{
								logger.Error($"There is something wrong with Automatic Object Update's filtering conditions with object update rule {updaterule.Name}. Please check errors in log and fix them.");
								message = $"There is something wrong with Automatic Object Update's filtering conditions with object update rule {updaterule.Name}. Please check errors in log and fix them.";
								return;
							}
						}
					}
					updaterSearchResult = conditionMatchingList;
				}

				// A preview applies only to manual runs. It counts matches and queues nothing,
				// while recurring runs always queue.
				if (recurringRules || !updaterule.PreviewOnly)
				{
					objectsToUpdate.AddObjects(updaterSearchResult);
				}
				else
				{
					message = $"You previewed object update rule {updaterule.Name}. There would be in total {updaterSearchResult.Count} objects to update.";
				}
			}
		}

		/// <summary>
		/// method to check if the Automatic object update is configured to run in given vault
		/// </summary>
		private bool RunInCurrentVault(List<MFVault> vaults)
		{
			// An empty or missing vault list means the rule runs in every vault.
			if(vaults == null || vaults.Count < 1)
			{
				return true;
			}
			foreach (MFVault vaultGuid in vaults)
			{
				if (vaultGuid.VaultGuid == vault.SessionInfo.VaultGUID)
				{
					return true;
				}
			}
			return false;
		}
	}
}
