using System;
using GalsaTix;
using GalsaTix.Services.InternalCrypto;
using GalsaTix.Services.ApiService;
using Views;
using GalsaTix.Services.LogUpload;

namespace GalsaTix
{
	public sealed class GalsaTixManager
	{
		private readonly GalsaTixService _licenseService;

		public GalsaTixManager(string applicationType) : this(applicationType, null)
        {
        }
		public GalsaTixManager(string applicationType, string path)
		{
			if (applicationType == null)
				throw new System.ArgumentNullException(Serifis.SI_0030);

			this._licenseService = new GalsaTixService(applicationType, path);
		}
		public bool OmitValidation
		{
			get
			{
				return _licenseService.볽();
			}
			set
			{
				_licenseService.볽(value);
			}
		}
		public GalsaTix GetLicense(string licenseFilePath, bool suppressExceptions = true)
		{
			if (licenseFilePath == null)
				throw new System.ArgumentNullException(Serifis.SI_028F);

			return _licenseService.봆(licenseFilePath, suppressExceptions);
		}
        public GalsaTix[] GetLicense()
        {
            return _licenseService.볙();
        }

        public bool ValidateLicense(GalsaTix license, bool suppressExceptions = true)
		{
			if (license == null)
				throw new System.ArgumentNullException(Serifis.SI_0112);

			return _licenseService.볽(license, suppressExceptions);
		}

		public GalsaTix Activate(string licensid, string hardwareid)
		{
			return _licenseService.볽(licensid, hardwareid);
		}

        public string GetHardwareId()
        { 
            return _licenseService.cy();
        }

        public bool ShowActivationDialog()
        {
            return _licenseService.봆();
        }

		public void UploadSoftwareInfo(string licensid, string harwareid, string softwareInfo)
        {
            var service = new LogUploadService();
            service.볽(licensid, harwareid , softwareInfo);
        }

		public GalsaTix[] GetRelatedLicenses(string licenseid, string hardwareid, string applicationType, bool suppressExceptions = true)
        {
			return _licenseService.볽(licenseid, hardwareid , applicationType, suppressExceptions);
		}

		public GalsaTix[] GetLicensesByDevice(string serialNr, bool suppressExceptions = true)
		{
			return _licenseService.볽(serialNr, suppressExceptions);
		}

		public static CryptoHelper GetCrypto(string applicationType)
		{
			return GalsaTixService.봆(applicationType);
		}

		internal GalsaTix Activate(string licenseFile)
		{
			return _licenseService.볽(licenseFile);
		}

	}
}
