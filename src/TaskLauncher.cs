/*
 * Queues background tasks on a given task queue. Each task kind is mapped to the task type name it
 * is registered under, and a directive is passed along with it.
 */
using MFilesAPI;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Extensions;
using System;

namespace PropertyCalculator
{
    public class TaskLauncher
    {
        public enum TaskType { UpdateRelatedObject, CreateObject }

        private readonly Vault vault;
        private readonly TaskManagerEx<PropertyCalculator.Configuration> taskManager;
        private readonly string queueId;

        /// <summary>
        /// Throws when constructed without a task manager. The task goes to the vault and queue
        /// given to the constructor; for example, UpdateRelatedObject becomes
        /// "UpdateRelatedObjectNow".
        /// </summary>
        public void LaunchTask(TaskDirective directive, TaskType taskType)
        {
            if (taskManager == null)
                throw new Exception("No valid Task Manager has been set.");

            var taskToLaunch = "";
            switch (taskType)
            {
                case TaskType.UpdateRelatedObject:
                    taskToLaunch = "UpdateRelatedObjectNow";
                    break;
                case TaskType.CreateObject:
                    taskToLaunch = "CreateObjectsBO";
                    break;
                default:
                    taskToLaunch = "";
                    break;
            }

            if (taskToLaunch == "")
                throw new Exception("Task type is not defined. Please contact administrator.");

            taskManager.AddTask(vault, queueId, taskToLaunch, directive, null);
        }

        /// <summary>
        /// The task manager and queue ID are optional here, but LaunchTask needs the task manager.
        /// </summary>
        public TaskLauncher(Vault vault, TaskManagerEx<PropertyCalculator.Configuration> taskManager = null, string queueId = null, string taskType = null)
        {
            this.vault = vault;
            this.taskManager = taskManager;
            this.queueId = queueId;
        }
    }
}
