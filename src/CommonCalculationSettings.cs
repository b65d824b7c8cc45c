/*
 * Bundles the vault, configuration, task launcher, target property, condition helper and target
 * value identifier into one object, so a calculation such as History can hand them all to its base
 * constructor as a single argument.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace PropertyCalculator
{
    public class CommonCalculationSettings
    {
        /// <summary>
        /// Stores the arguments as given, with no null checks, and the getter-only properties keep
        /// them fixed after construction.
        /// </summary>
        public CommonCalculationSettings(Vault vault, Configuration configuration, TaskLauncher taskLauncher, AutomaticValueProperty prop, ConditionFunctionality conditionFunctionality, MFIdentifier setValueTo)
        {
            Vault = vault;
            Configuration = configuration;
            TaskLauncher = taskLauncher;
            AutomaticValueProperty = prop;
            ConditionFunctionality = conditionFunctionality;
            SetValueTo = setValueTo;
        }
        public Vault Vault { get; }
        public Configuration Configuration { get; }
        public TaskLauncher TaskLauncher { get; }
        public AutomaticValueProperty AutomaticValueProperty { get; }
        public ConditionFunctionality ConditionFunctionality { get; }
        public MFIdentifier SetValueTo { get; }
    }
}
