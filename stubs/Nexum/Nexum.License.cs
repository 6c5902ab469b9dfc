// STAND-IN for the licence validator of the maker's Nexum library, which is served nowhere.
// It holds no key, so it can verify nothing: every token is refused with KeyUnavailable.
namespace Nexum
{
    public enum LicenseFailure { KeyUnavailable, InvalidSignature, ProductMismatch, Expired, Malformed, BadJson, MissingField, BadDate }

    public class LicenseException : Exception
    {
        public LicenseFailure Reason { get; }

        public LicenseException(LicenseFailure reason, string message) : base(message) { Reason = reason; }
    }

    public class LicenseInfo
    {
        public DateTimeOffset MaintenanceExpiry { get; set; }
        public string Holder { get; set; }
        public string LicenseId { get; set; }
        public string Machine { get; set; }
        public bool IsMachineBound { get; set; }
        public int Seats { get; set; }
    }

    public static class LicenseValidator
    {
        // Always refuses: no verification key is available to this stand-in.
        public static LicenseInfo Validate(string token, string product)
        {
            throw new LicenseException(LicenseFailure.KeyUnavailable, "no licence key is available to verify a licence for " + product);
        }
    }
}
