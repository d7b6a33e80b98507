/*
 * Carries the result of a child process start: the runner's process name, the executable path and
 * whether the user cancelled the start, all fixed at construction and exposed read-only.
 */
namespace Zalbevan.Service
{
    using System;

    public class ChildProcessRunnerStartCompletedEventArgs : EventArgs
    {
        private readonly String processName;
        private readonly String processFilePath;
        private readonly Boolean cancelledByUser;

        public String ProcessName => this.processName;

        public String ProcessFilePath => this.processFilePath;

        public Boolean CancelledByUser => this.cancelledByUser; 

        public ChildProcessRunnerStartCompletedEventArgs(String processName, String processFilePath, Boolean cancelledByUser)
        {
            this.processName = processName;
            this.processFilePath = processFilePath;
            this.cancelledByUser = cancelledByUser;
        }
    }
}
