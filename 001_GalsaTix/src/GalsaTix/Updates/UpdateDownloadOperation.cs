using System;

namespace GalsaTix.Updates
{
    /// <summary>
    /// Operacija uzduoties klientui atlikimo informacijos apie atlikimo rezultatus.
    /// </summary>
    public class UpdateDownloadOperation
    {
        /// <summary>
        /// Gauna vertę, nurodančią, ar įvyko klaida veikimo metu.
        /// </summary>
        public bool HasError
        {
            get
            {
                // Downloaded stays null whenever Error is set, because it is assigned only after
                // every file has arrived.
                return Error != null;
            }
        }

        /// <summary>
        /// Gauna įvykusią klaidą.
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// Gauna informaciją apie parsiųsto atnaujinimo failus.
        /// </summary>
        public DownloadedUpdateInfo Downloaded { get; internal set; }
    }
}
