/*
 * Blocks vault operations by throwing when configured error cases match the object during a Before
 * event. CollectErrors calls CheckIfError for every case of a class. CheckIfError first drops
 * cases whose block flag does not cover the current event type; event types outside the listed
 * ones skip this flag check. It then drops cases for sessions with a negative current user ID when
 * BlockUsersOnly is set, and cases whose conditions fail in
 * ConditionFunctionality.CheckConditions. Finally it returns the case's message with placeholders
 * expanded. ValidateErrorCase checks settings, and ErrorCaseConfigurationModification refreshes
 * condition labels through SetConditionNames.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace PropertyCalculator
{
    public class RiseErrorMessage
    {
        private readonly ILogger logger;

        public RiseErrorMessage()
        {
            this.logger = LogManager.GetLogger(typeof(RiseErrorMessage));
        }

        /// <summary>
        /// Validate Error Case
        /// </summary>
        /// <param name="errorCase">Error Case</param>
        public static IEnumerable<ValidationFinding> ValidateErrorCase(ErrorCases errorCase)
        {
            // A case with every block flag off is reported, and so is a null or empty message;
            // both findings can appear together.
            if (!errorCase.BlockDelete && !errorCase.BlockModification && !errorCase.BlockCheckOut && !errorCase.BlockDestroy)
                yield return new ValidationFinding(ValidationFindingType.ConfigurationFault, "Block Delete, Block Destroy, Block Modification & Block CheckOut",
                "Please set Block delete, Block destroy, Block modification or Block CheckOut value as yes to activate error case.");
            if (errorCase.ErrorMessage == null || errorCase.ErrorMessage == "")
                yield return new ValidationFinding(ValidationFindingType.ConfigurationFault, "Error Message",
                "Error message is empty. Please add message for user to explain why the action is blocked.");
        }

        /// <summary>
        /// Function that is called when value is modified via Configuration files
        /// </summary>
        /// <param name="vault">The vault that is used at the moment</param>
        /// <param name="errorCase">ErrorCases object that is being modified</param>
        public static void ErrorCaseConfigurationModification(Vault vault, ErrorCases errorCase)
        {
            if (errorCase == null)
                return;
            PropertyDefCache propertyDefCache = PropertyDefCache.GetCache(vault);
            var conditionMethods = new ConditionFunctionality(propertyDefCache);
            // Only the condition labels are rewritten; the case's other settings are left as they
            // are.
            conditionMethods.SetConditionNames(vault, errorCase.Condition);
        }

        /// <summary>
        /// Each matching case adds its expanded message on a new line after GeneralErrorMessage,
        /// and one exception carrying all of them is thrown after every case has been checked. For
        /// example, a general message "Blocked" with matching cases "A" and "B" throws "Blocked",
        /// "A" and "B" on three lines.
        /// </summary>
        public void CollectErrors(EventHandlerEnvironment env, ClassWithCalculatedProperties cl)
        {
            if (cl.ErrorCases != null)
            {
                string errorsFound = cl.GeneralErrorMessage;
                bool wasError = false;
                foreach (ErrorCases errorCase in cl.ErrorCases)
                {
                    string result = CheckIfError(env, errorCase);

                    // A matching case whose message expands to empty text does not count as an
                    // error.
                    if (result != "")
                    {
                        wasError = true;
                        errorsFound += Environment.NewLine + result;
                    }
                }
                if (wasError)
                    throw new Exception(errorsFound);
            }
        }

        private string CheckIfError(EventHandlerEnvironment env, ErrorCases error)
        {
            if (env == null || error == null)
            {
                this.logger.Error($"CheckIfError-function got input as null.");
                return "";
            }

            // Event Type: the Before* events the handler is registered for; each Block flag governs its own operation
            if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeDeleteObject)
            {
                if (!error.BlockDelete)
                    return "";
            }
            else if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeDestroyObject || env.EventType == MFEventHandlerType.MFEventHandlerBeforeDestroyObjectVersion)
            {
                if (!error.BlockDestroy)
                    return "";
            }
            else if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize || env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChanges || env.EventType == MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)
            {
                if (!error.BlockModification)
                    return "";
            }
            else if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckOut)
            {
                if (!error.BlockCheckOut)
                    return "";
            }

            // Is User
            if (error.BlockUsersOnly && env.CurrentUserID < 0)
                return "";

            // Does Object Match the Custom Conditions
            bool errors;
            // Conditions that raise evaluation errors make CheckConditions return false, so such a
            // case does not block; the errors flag is not read.
            if (!ConditionFunctionality.CheckConditions(out errors, env.ObjVerEx, error.Condition))
                return "";

            // Get Error Message
            if (error.ErrorMessage != null)
                return env.ObjVerEx.ExpandPlaceholderText(error.ErrorMessage);

            // A null ErrorMessage yields an empty result even when the conditions match, so the
            // case does not block.
            return "";
        }
    }
}
