using System;

namespace GalsaTix.Updates
{
    /// <summary>
    /// Operacija uzduoties klientui atlikimo informacijos apie atlikimo rezultatus.
    /// </summary>
    public class UpdateCheckOperation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCheckOperation"/> class.
        /// </summary>
        public UpdateCheckOperation()
        {
            // Starts as an empty array rather than null, so callers can enumerate Updates even
            // after a failed check.
            Updates = new SoftwareUpdateInfo[0];
        }
        

        /// <summary>
        /// Gauna visų atnaujinimų sąrašą.
        /// </summary>
        public SoftwareUpdateInfo[] Updates { get; internal set; }

        /// <summary>
        /// Gauna vertę, nurodančią, ar įvyko klaida veikimo metu.
        /// </summary>
        public bool HasError
        {
            get
            {
                // Success is defined only by Error being null.
                return Error != null;
            }
        }

        /// <summary>
        /// Gauna įvykusią klaidą.
        /// </summary>
        public Exception Error { get; internal set; }
    }
}
