namespace GalsaTix.Updates
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Interface definition to access the boot strapper functionality.
    /// </summary>
    public interface IUpdateBootStrapper
    {
        /// <summary>
        /// Performs the functionality for processing the update files
        /// </summary>
        /// <param name="files">the collection of update file names</param>
        void ProcessFiles(IEnumerable<string> files);
        /// <summary>
        /// Determine whether the boot strapper supports the specified update file(s).
        /// </summary>
        /// <param name="files">the collection of update file</param>
        bool CanProcess(IEnumerable<string> files);

        /// <summary>
        /// Raised when processing the update files needs the application to shut down.
        /// </summary>
        event EventHandler ShutdownRequested;

        /// <summary>
        /// Raised when processing the update files needs the application to restart.
        /// </summary>
        event EventHandler RestartRequested;
    }
}
