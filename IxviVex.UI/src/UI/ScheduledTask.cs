using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;

namespace IxviVex.UI
{
    /// <summary>
    /// The sync's task in the Windows Task Scheduler, found by its name in any folder.
    /// </summary>
    public static class ScheduledTask
    {
        public static void OpenTaskScheduler() => TaskService.Instance.StartSystemTaskSchedulerManager();

        /// <summary>
        /// Creates the task in the named folder, or replaces the task of that name. It runs as the
        /// current user: only while that user is logged on, or else whether logged on or not.
        /// </summary>
        public static void CreateScheduledTask(string folderName, string taskName, string description, Trigger trigger, Action action, bool runWhetherLoggedOnOrNot)
        {
            TaskDefinition td = TaskService.Instance.NewTask();
            td.RegistrationInfo.Description = description;
            td.Triggers.Add(trigger);
            td.Actions.Add(action);

            TaskFolder folder = TaskService.Instance.RootFolder.CreateFolder(folderName, null, false);
            folder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, WindowsIdentity.GetCurrent().Name, null,
                runWhetherLoggedOnOrNot ? TaskLogonType.S4U : TaskLogonType.InteractiveToken);
        }

        /// <summary>
        /// Enables the task and runs it now.
        /// </summary>
        public static void StartScheduledTask(string taskName)
        {
            Task task = TaskService.Instance.FindTask(taskName);
            task.Enabled = true;
            task.Run();
        }

        /// <summary>
        /// Stops a running instance and disables the schedule.
        /// </summary>
        public static void StopScheduledTask(string taskName)
        {
            Task task = TaskService.Instance.FindTask(taskName);
            task.Stop();
            task.Enabled = false;
        }

        /// <summary>
        /// The task's state, or null when there is no task of that name.
        /// </summary>
        public static TaskState? GetScheduledTask(string taskName) => TaskService.Instance.FindTask(taskName)?.State;
    }
}
