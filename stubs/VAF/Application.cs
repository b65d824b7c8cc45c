// Stand-in for the Vault Application Framework and its Extensions library: the application base
// classes that the server loads into a vault (stored configuration, event handlers, task
// processors, the task queue) and the attributes that register them. The host (example/, tests)
// drives it through LoadIntoVault, SaveConfiguration, ValidateConfiguration, RunPendingTasks and
// RunRecurringOperationNow. Not the real framework.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions.Dashboards;
using MFiles.VAF.MetadataCache;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(MFEventHandlerType type) { Type = type; }
        public MFEventHandlerType Type { get; }
    }

    public abstract class VaultApplicationBase
    {
        public Vault PermanentVault { get; private set; }

        /// <summary>The server's start of the application in a vault: configuration, handlers, then StartApplication.</summary>
        public void LoadIntoVault(Vault vault)
        {
            PermanentVault = vault;
            var handlers = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .SelectMany(m => m.GetCustomAttributes<EventHandlerAttribute>().Select(a => (a.Type, Method: m))).ToList();
            vault.Store.EventSink = ev =>
            {
                foreach (var h in handlers.Where(h => h.Type == ev.Type))
                {
                    var env = new EventHandlerEnvironment
                    {
                        EventType = ev.Type, Vault = ev.Vault, CurrentUserID = ev.CurrentUserID,
                        ObjVerEx = ev.ObjVer == null ? null : new ObjVerEx(ev.Vault, ev.ObjVer), ValueListItem = ev.ValueListItem,
                        CurrentTransactionID = Text(ev.Vault.Store.CurrentTransaction), MasterTransactionID = Text(ev.Vault.Store.MasterTransaction)
                    };
                    Invoke(h.Method, env);
                }
            };
            PopulateConfigurationObjects(vault);
            StartApplication();
        }

        private static TypedValue Text(int id) { var t = new TypedValue(); t.SetValue(MFDataType.MFDatatypeText, id); return t; }

        internal void Invoke(MethodInfo method, object argument)
        {
            try { method.Invoke(this, new[] { argument }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        protected virtual void PopulateConfigurationObjects(Vault vault) { }
        protected virtual void StartApplication() { }
    }
}

namespace MFiles.VAF.AppTasks
{
    [System.Runtime.Serialization.DataContract]
    public class TaskDirective { }

    public interface ITaskProcessingJob<out TDirective> where TDirective : TaskDirective
    {
        Vault Vault { get; }
        TDirective Directive { get; }
        void Update(int percentDone = 0, string message = null, object details = null);
    }

    public enum TransactionMode { Full, Multiple, Isolated, Unsafe }

    [AttributeUsage(AttributeTargets.Method)]
    public class TaskProcessorAttribute : Attribute
    {
        public TaskProcessorAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
        public string QueueId { get; }
        public string TaskType { get; }
        public TransactionMode TransactionMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TaskQueueAttribute : Attribute
    {
        public MFTaskQueueProcessingBehavior Behavior { get; set; }
    }

    /// <summary>A task in the vault's queue, its directive kept as JSON.</summary>
    public class PendingTask
    {
        public string QueueId { get; set; }
        public string TaskType { get; set; }
        public string Directive { get; set; }
    }

    internal class TaskProcessingJob<TDirective> : ITaskProcessingJob<TDirective> where TDirective : TaskDirective
    {
        public Vault Vault { get; set; }
        public TDirective Directive { get; set; }
        /// <summary>
        /// Update has an empty body in this stub, so a job's progress, message and details are
        /// dropped, whereas the framework records them as the task's current status.
        /// </summary>
        public void Update(int percentDone = 0, string message = null, object details = null) { }
    }
}

namespace MFiles.VAF.Extensions
{
    public class TaskManagerEx<TConfiguration> where TConfiguration : class, new()
    {
        /// <summary>Queues a task; its directive travels as JSON, so its data members round-trip.</summary>
        public void AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null, DateTime? activationTimestamp = null)
        {
            // The activationTimestamp argument is ignored in this stub, so the task is queued to
            // run at the next RunPendingTasks; the framework keeps a task with a timestamp waiting
            // until that time.
            vault.Store.Tasks.Add(new PendingTask { QueueId = queueId, TaskType = taskType, Directive = JsonConvert.SerializeObject(directive ?? new TaskDirective()) });
        }
    }

    public class Frequency
    {
        public TimeSpan Interval { get; set; }
        public static explicit operator Frequency(TimeSpan interval) => new Frequency { Interval = interval };
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class RecurringOperationConfigurationAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are discarded in this stub, so the property is not linked to any queue or
        /// task type; the framework uses them to schedule that task type from the property's value.
        /// </summary>
        public RecurringOperationConfigurationAttribute(string queueId, string taskType) { }
        public string Label { get; set; }
    }

    public abstract class ConfigurableVaultApplicationBase<TConfiguration> : VaultApplicationBase where TConfiguration : class, new()
    {
        private const string ConfigurationNamespace = "MFiles.VAF.Configuration.Stored";

        protected ConfigurableVaultApplicationBase() { ConfManager = new ConfigurationManager(this); }

        public TConfiguration Configuration { get; set; }
        public TaskManagerEx<TConfiguration> TaskManager { get; } = new TaskManagerEx<TConfiguration>();
        public ConfigurationManager ConfManager { get; }

        public class ConfigurationManager
        {
            private readonly ConfigurableVaultApplicationBase<TConfiguration> app;
            internal ConfigurationManager(ConfigurableVaultApplicationBase<TConfiguration> app) { this.app = app; }
            /// <summary>Parses the text, resolves its identifiers and stores it in the vault.</summary>
            public TConfiguration SaveRedactedText(IConfigurationRequestContext context, string text) => app.Store(context.Vault, text);
        }

        private TConfiguration Parse(Vault vault, string text)
        {
            var conf = JsonConvert.DeserializeObject<TConfiguration>(text) ?? new TConfiguration();
            IdentifierResolver.Resolve(vault, conf);
            return conf;
        }

        private TConfiguration Store(Vault vault, string text)
        {
            var conf = Parse(vault, text);
            var nv = new NamedValues();
            nv["configuration"] = text;
            vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemWide, ConfigurationNamespace, nv);
            return conf;
        }

        /// <summary>Loads the configuration stored in the vault (an empty one when none is).</summary>
        protected override void PopulateConfigurationObjects(Vault vault)
        {
            var stored = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemWide, ConfigurationNamespace)["configuration"] as string;
            Configuration = Parse(vault, stored ?? "{}");
        }

        public virtual void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            Configuration = Store(context.Vault, configuration);
        }

        /// <summary>The host's "validate": the application's findings on the configuration in force.</summary>
        public IEnumerable<ValidationFinding> ValidateConfiguration() => CustomValidation(PermanentVault, Configuration).ToList();

        /// <summary>A finding for each identifier that names nothing in the vault.</summary>
        protected virtual IEnumerable<ValidationFinding> CustomValidation(Vault vault, TConfiguration config)
        {
            foreach (var u in IdentifierResolver.Resolve(vault, config))
            {
                var parts = u.Split('|');
                yield return new ValidationFinding(ValidationFindingType.Error, parts[0], $"\"{parts[1]}\" cannot be resolved in the vault.");
            }
        }

        /// <summary>
        /// ReinitializeMetadataStructureCache has an empty body in this stub; the framework
        /// rebuilds its cached view of the vault's metadata structure.
        /// </summary>
        protected void ReinitializeMetadataStructureCache(Vault vault) { }
        protected virtual IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(Vault vault, IMetadataStructureCacheUpdate cache) => null;

        /// <summary>Runs the queued tasks (and those they queue) on their [TaskProcessor] methods; returns how many ran.</summary>
        public int RunPendingTasks()
        {
            int ran = 0;
            var store = PermanentVault.Store;
            while (store.Tasks.Count > 0)
            {
                var task = store.Tasks[0];
                store.Tasks.RemoveAt(0);
                var method = GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<TaskProcessorAttribute>() is TaskProcessorAttribute a
                    && a.QueueId == task.QueueId && a.TaskType == task.TaskType);
                if (method == null) continue;
                var directiveType = method.GetParameters()[0].ParameterType.GetGenericArguments()[0];
                var jobType = typeof(TaskProcessingJob<>).MakeGenericType(directiveType);
                var job = Activator.CreateInstance(jobType);
                jobType.GetProperty("Vault").SetValue(job, PermanentVault);
                jobType.GetProperty("Directive").SetValue(job, JsonConvert.DeserializeObject(task.Directive, directiveType));
                Invoke(method, job);
                ran++;
            }
            return ran;
        }

        /// <summary>"Run now" of the recurring operation shown on the dashboard: adds its task and runs it.</summary>
        public void RunRecurringOperationNow()
        {
            foreach (var m in GetType().GetMethods().Where(m => m.GetCustomAttribute<ShowOnDashboardAttribute>()?.ShowRunCommand == true))
            {
                var a = m.GetCustomAttribute<TaskProcessorAttribute>();
                TaskManager.AddTask(PermanentVault, a.QueueId, a.TaskType);
            }
            RunPendingTasks();
        }
    }
}

namespace MFiles.VAF.Extensions.Configuration
{
    [System.Runtime.Serialization.DataContract]
    public class ConfigurationBase { }
}

namespace MFiles.VAF.Extensions.Dashboards
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ShowOnDashboardAttribute : Attribute
    {
        /// <summary>
        /// The name is discarded in this stub, so nothing is shown anywhere; the framework uses it
        /// as the operation's label on the configuration dashboard.
        /// </summary>
        public ShowOnDashboardAttribute(string name) { }
        public bool ShowRunCommand { get; set; }
    }
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
    public interface IConfigurationRequestContext
    {
        Vault Vault { get; }
        int CurrentUserID { get; }
        SessionInfo CurrentUserSessionInfo { get; }
    }

    /// <summary>The administrator's request: the vault and the acting user.</summary>
    public class ConfigurationRequestContext : IConfigurationRequestContext
    {
        public ConfigurationRequestContext(Vault vault, int userId) { Vault = vault; CurrentUserID = userId; CurrentUserSessionInfo = vault.AsUser(userId).SessionInfo; }
        public Vault Vault { get; }
        public int CurrentUserID { get; }
        public SessionInfo CurrentUserSessionInfo { get; }
    }

    /// <summary>What the application shows the administrator; each message is recorded and printed.</summary>
    public class ClientOperations
    {
        public List<string> Messages { get; } = new List<string>();
        public void ShowMessage(string message) { Messages.Add(message); Console.WriteLine("message: " + message); }
        /// <summary>
        /// UpdateDomain and ReloadDomain do nothing in this stub; the framework uses them to
        /// refresh the configuration editor that the administrator sees.
        /// </summary>
        public void UpdateDomain() { }
        public void ReloadDomain() { }
    }
}

namespace MFiles.VAF.MetadataCache
{
    public interface IMetadataStructureCacheEventSink { }
    public interface IMetadataStructureCacheUpdate { }
}

// Namespaces that the application imports; the stand-in needs nothing from them.
namespace MFiles.VAF.Core { internal class Namespace { } }
namespace MFiles.VAF.MultiserverMode { internal class Namespace { } }
namespace MFiles.VAF.Extensions.ExtensionMethods { internal class Namespace { } }
namespace MFilesAPI.Extensions { internal class Namespace { } }
