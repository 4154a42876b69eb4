using GalsaTix.Services.InternalCrypto;
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GalsaTix
{
    /// <summary>
    /// License ile ilgili bilgileri depolar.
    /// </summary>
    public class GalsaTix
    {
        /// <summary>
        /// Null for licenses parsed from content that is not yet tied to a file; the store sets it
        /// when the license is read from disk.
        /// </summary>
        internal string LicenseFilePath { get; set; }
        internal string LicenseFileMd5 { get; set; }

        /// <summary>
        /// Fills this instance from one license element. It returns false when the root name or any
        /// required child is missing: application type, license id, company name, company code, VAT
        /// code or settings. Properties assigned before a failing check stay assigned, so a false
        /// result can leave the object partly filled.
        /// </summary>
        internal bool Read(XElement root)
        {
            if (root.Name.LocalName != Serifis.SI_005C) return false;
            var appType = root.Element(Serifis.SI_0040);
            if (appType == null)
                return false;

            ApplicationType = appType.Value;

            var hwId = root.Element(Serifis.SI_0250);
            if (hwId != null)
                HardwareId = hwId.Value;

            var trial = root.Element(Serifis.SI_04A1);
            if (trial != null)
                IsTrial = bool.Parse(trial.Value);

            var blocked = root.Element(Serifis.SI_04F0);
            if (blocked != null)
                IsBlocked = bool.Parse(blocked.Value);

            var licenseEl = root.Element(Serifis.SI_04D1);
            if (licenseEl == null)
                return false;
            LicenseId = licenseEl.Value;

            // When no hardware id is present, the license id value moves into HardwareId and
            // LicenseId becomes null. This must run after both elements are read.
            if (string.IsNullOrEmpty(HardwareId) && !string.IsNullOrEmpty(LicenseId))
            {
                HardwareId = LicenseId;
                LicenseId = null;
            }

            var company = root.Element(Serifis.SI_048E);
            if (company == null)
                return false;
            CompanyName = company.Value;

            var companyCode = root.Element(Serifis.SI_04A7);
            if (companyCode == null)
                return false;
            CompanyCode = companyCode.Value;

            var vatCode = root.Element(Serifis.SI_04CE);
            if (vatCode == null)
                return false;
            VatCode = vatCode.Value;

            var appSettings = root.Element(Serifis.SI_01B7);
            if (appSettings == null)
                return false;

            // Holds direct child elements only. An empty settings element gives an empty array,
            // not null.
            ApplicationSettings = appSettings.Elements().ToArray();

            // Optional; stays null when the element is absent.
            DeviceSerial = root.Element(Serifis.SI_04BA)?.Value;

            var timestamp = root.Element(Serifis.SI_04F7);
            if (timestamp != null)
            {
                // A date that fails to parse is ignored, so the property keeps its previous value
                // (DateTime.MinValue on a fresh instance). The invariant culture keeps parsing
                // independent of the machine locale.
                try
                {
                    Timestamp = DateTime.Parse(timestamp.Value, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            var contractFrom = root.Element(Serifis.SI_02F5);
            if (contractFrom != null)
            {
                try
                {
                    ContractFrom = DateTime.Parse(contractFrom.Value, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            var contractTo = root.Element(Serifis.SI_02FE);
            if (contractTo != null)
            {
                try
                {
                    ContractTo = DateTime.Parse(contractTo.Value, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Bu lisans verilerinin sunucuya anlık bağlantı sağlanarak aktif edilebilmesini sağlar.
        /// Örn.Net lisans daha önceden aktif edilip iptal edilmişse yeniden aktif edilebilmesini sağlar.
        /// </summary>
        public bool IsBlocked 
        { 
            get; 
            internal set; 
        }

        /// <summary>
        /// Lisansın trial olup olmadığını döndürür. True ise uygulamadaki Trial periyodu zaten halihazırda bellennmiş demektir.
        /// </summary>
        public bool IsTrial 
        { 
            get; 
            internal set; 
        }

        /// <summary>
        /// Donanım Id (Mac Adresi, Xilinx Id vs)
        /// </summary>
        public string HardwareId 
        { 
            get; 
            internal set; 
        }

        /// <summary>
        /// Lisans kimliği
        /// </summary>
        public string LicenseId 
        { 
            get; 
            internal set; 
        }

        /// <summary>
        /// Şirket Adı
        /// </summary>
        public string CompanyName 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Şirket Kodu
        /// </summary>
        public string CompanyCode 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Şirket Vergi Numarası
        /// </summary>
        public string VatCode 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Lisansın Aktif(onaylı edilmiş) Edilme tarihi
        /// </summary>
        public DateTime Timestamp 
        { 
            get; 
            private set;
        }

        /// <summary>
        /// Sözleşme tarihi
        /// </summary>
        public DateTime ContractFrom 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Sözleşme Bitiş Tarihi
        /// </summary>
        public DateTime ContractTo 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Uygulama Türü
        /// </summary>
        public string ApplicationType 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Cihaz kodu
        /// </summary>
        public string DeviceSerial 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Lisans dosyasından okunan ApplicationSettings xml elementleri
        /// </summary>
        public XElement[] ApplicationSettings 
        { 
            get; 
            private set; 
        }
    }
}
