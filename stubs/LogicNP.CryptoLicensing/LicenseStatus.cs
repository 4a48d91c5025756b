// Stand-in for LogicNP.CryptoLicensing's LicenseStatus: the outcome of checking a licence.
namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        NotLoaded,
        Invalid
    }
}
