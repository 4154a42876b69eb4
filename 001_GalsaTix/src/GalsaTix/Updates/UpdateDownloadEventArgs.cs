using System;


namespace GalsaTix.Updates
{
    /// <summary>
    /// Atsiunčiamo failo kelio informacija.
    /// </summary>
    public class UpdateDownloadEventArgs : EventArgs
    {
        /// <summary>
        /// Gauna atsiunčiamo failo kelią.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gauna bendrą atnaujinimo failo dydį.
        /// </summary>
        public decimal FileSize { get; private set; }

        /// <summary>
        /// Gauna parsiųstą atnaujimo failo dydį.
        /// </summary>
        public decimal Downloaded { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateDownloadEventArgs"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileSize">Size of the file.</param>
        /// <param name="downloaded">The downloaded.</param>
        public UpdateDownloadEventArgs(string filePath, decimal fileSize, decimal downloaded)
        {
            // UpdateManager raises these twice per file: first with Downloaded 0, then with
            // Downloaded equal to FileSize. No intermediate values are reported.
            FilePath = filePath;
            FileSize = fileSize;
            Downloaded = downloaded;
        }
    }
}
