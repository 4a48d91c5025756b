// Stand-in for LogicNP.CryptoLicensing's CryptoLicense. It refuses every licence: no code ever
// validates, Load finds nothing, Status is never Valid and no evaluation licence exists, so the
// program runs as its unlicensed edition. Nothing (setting, date, key or build flag) changes that.
namespace LogicNP.CryptoLicensing
{
    public class CryptoLicense
    {
        public string ValidationKey { get; set; }

        public string LicenseServiceURL { get; set; }

        public LicenseStorageMode StorageMode { get; set; }

        /// <summary>
        /// The licence code entered by the user; it is checked, and refused, when Status is read.
        /// </summary>
        public string LicenseCode { get; set; }

        public LicenseStatus Status
        {
            get { return string.IsNullOrEmpty(LicenseCode) ? LicenseStatus.NotLoaded : LicenseStatus.Invalid; }
        }

        /// <summary>
        /// Looks for a stored licence. None is ever stored, so this always returns false.
        /// </summary>
        public bool Load()
        {
            LicenseCode = null;
            return false;
        }

        public bool IsEvaluationLicense()
        {
            return false;
        }

        /// <summary>
        /// Forgets the licence code; nothing was stored.
        /// </summary>
        public void Remove()
        {
            LicenseCode = null;
        }
    }
}
