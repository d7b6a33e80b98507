/*
 * Holds the process name, executable path and cancellation flag reported when a ChildProcessRunner
 * start completes, all fixed in the constructor.
 */
namespace Zalbevan.Service
{
    using System;

    public class ChildProcessRunnerStartCompletedEventArgs : EventArgs
    {
        private readonly String processName;

        private readonly String processFilePath;

        /// <summary>
        /// ChildProcessRunner passes false here when it refuses a start because a child is already
        /// held.
        /// </summary>
        private readonly Boolean cancelledByUser;

        public String ProcessName => this.processName;

        public String ProcessFilePath => this.processFilePath;

        public Boolean CancelledByUser => this.cancelledByUser;

        public ChildProcessRunnerStartCompletedEventArgs(String processName, String processFilePath, Boolean cancelledByUser)
        {
            this.processName = processName;
            this.cancelledByUser = cancelledByUser;
            this.processFilePath = processFilePath;
        }
    }
}
