// Stand-in for the maker's HP.SupportAssistant.Engine.Utils.Tasks, a client of the Windows Task Scheduler,
// which this machine lacks: each task is kept as a registry key under the scheduler's task tree.
using Microsoft.Win32;

namespace HP.SupportAssistant.Engine.Utils
{
    public class Tasks
    {
        private const string TaskTreePath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\";

        public bool DoesHPSATaskExist(string name)
        {
            using (RegistryKey taskKey = Registry.LocalMachine.OpenSubKey(TaskTreePath + name))
            {
                return taskKey != null;
            }
        }

        /// <summary>
        /// Registers a task that runs path with arguments on demand
        /// </summary>
        public void CreateInstantTask(bool runWhenItIsReady, string path, string name, string description, string arguments)
        {
            using (RegistryKey taskKey = Registry.LocalMachine.CreateSubKey(TaskTreePath + name))
            {
                taskKey.SetValue("Path", path);
                taskKey.SetValue("Arguments", arguments);
                taskKey.SetValue("Description", description);
                taskKey.SetValue("RunWhenReady", runWhenItIsReady.ToString());
            }
        }
    }
}
