/*
 * Declares two enums, one for the kind of license and one for its current validity state.
 */
namespace RegisTrace_v2.License
{
    public enum LicenseType
    {
        None = 0,
        Monthly = 1,
        Permanent = 2
    }

    public enum LicenseStatus
    {
        Licensed = 0,
        Expiring = 1,
        Trial = 2,
        Expired = 3
    }
}
