/*
 * Immutable event data for ProcessStartCompleted, carrying the process name, the file path passed
 * to Start and a cancellation flag. The runner's already-running branch passes false for that
 * flag.
 */
namespace Zalbevan.Service 
{
    using System;

    public class ChildProcessRunnerStartCompletedEventArgs : EventArgs
    {
        private readonly String _processName;
        private readonly String _processFilePath;
        private readonly Boolean _cancelledByUser;

        public String ProcessName => this._processName;

        public String ProcessFilePath => this._processFilePath;

        public Boolean CancelledByUser => this._cancelledByUser;

        public ChildProcessRunnerStartCompletedEventArgs(String processName, String processFilePath, Boolean cancelledByUser)
        {
            this._processName = processName;
            this._processFilePath = processFilePath;
            this._cancelledByUser = cancelledByUser;
        }
    }
}
