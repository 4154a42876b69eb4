/*
 * Exposes the licensing operations through one entry point. Each instance builds a GalsaTixService
 * for one application type and an optional path. Every member except UploadSoftwareInfo and the
 * static GetCrypto forwards its arguments to that service and returns its result unchanged.
 * Arguments are checked here only for the application type, the license file path and the license
 * object; the other calls pass their values through as given.
 */
using System;
using GalsaTix;
using GalsaTix.Services.InternalCrypto;
using GalsaTix.Services;
using Views;

namespace GalsaTix
{
	public sealed class GalsaTixManager
	{
		private readonly GalsaTixService _licenseService;

		/// <summary>
		/// Passes a null path, so the service is built with no explicit folder.
		/// </summary>
		public GalsaTixManager(string applicationType) : this(applicationType, null)
        {
        }
		public GalsaTixManager(string applicationType, string path)
		{
			if (applicationType == null)
				throw new System.ArgumentNullException(Serifis.SI_0030);

			this._licenseService = new GalsaTixService(applicationType, path);
		}
		/// <summary>
		/// Reads and writes the flag directly on the wrapped service, so a change affects every
		/// later call made through this instance.
		/// </summary>
		public bool OmitValidation
		{
			get
			{
				return _licenseService.OmitValidation;
			}
			set
			{
				_licenseService.OmitValidation = value;
			}
		}
		public GalsaTix GetLicense(string licenseFilePath, bool suppressExceptions = true)
		{
			if (licenseFilePath == null)
				throw new System.ArgumentNullException(Serifis.SI_028F);

			return _licenseService.ParseLicense(licenseFilePath, suppressExceptions);
		}
        /// <summary>
        /// Overload without a file path; the service alone decides which licenses are returned.
        /// </summary>
        public GalsaTix[] GetLicense()
        {
            return _licenseService.ParseLicense();
        }

        public bool ValidateLicense(GalsaTix license, bool suppressExceptions = true)
		{
			if (license == null)
				throw new System.ArgumentNullException(Serifis.SI_0112);

			return _licenseService.Validate(license, suppressExceptions);
		}

		public GalsaTix Activate(string licensid, string hardwareid)
		{
			return _licenseService.ActivatePrivate(licensid, hardwareid);
		}

        public string GetHardwareId()
        { 
            return _licenseService.GetHardwareIdPrivate();
        }

        public bool ShowActivationDialog()
        {
            return _licenseService.ShowDialog();
        }

		/// <summary>
		/// Creates a fresh GalsaTixWebService for each call instead of using the wrapped service,
		/// so the application type and path given to the constructor play no part here.
		/// </summary>
		public void UploadSoftwareInfo(string licensid, string harwareid, string softwareInfo)
        {
            var service = new GalsaTixWebService();
            service.UploadSoftwareInfo(licensid, harwareid , softwareInfo);
        }

		public GalsaTix[] GetRelatedLicenses(string licenseid, string hardwareid, string applicationType, bool suppressExceptions = true)
        {
			return _licenseService.GetRelatedLicensesPrivate(licenseid, hardwareid , applicationType, suppressExceptions);
		}

		public GalsaTix[] GetLicensesByDevice(string serialNr, bool suppressExceptions = true)
		{
			return _licenseService.GetDeviceLicensesPrivate(serialNr, suppressExceptions);
		}

		/// <summary>
		/// Static, so it needs no instance and no path; only the application type reaches the
		/// service.
		/// </summary>
		public static CryptoHelper GetCrypto(string applicationType)
		{
			return GalsaTixService.GetCrypto(applicationType);
		}

		/// <summary>
		/// Internal overload that activates from a license file rather than from a license id and
		/// hardware id.
		/// </summary>
		internal GalsaTix Activate(string licenseFile)
		{
			return _licenseService.ActivatePrivate(licenseFile);
		}

	}
}
