/*
 * Carries the result of an asynchronous command run; HasError is true exactly when Error is set.
 */
using System;

namespace GalsaTix.ViewModels
{
    public class AsyncCommandExecutionArgs : EventArgs
    {
        public bool HasError
        {
            get { return Error != null; }
        }

        public Exception Error { get; set; }
    }

}
