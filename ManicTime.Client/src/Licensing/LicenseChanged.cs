namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// Both licenses of one change, so handlers can compare before and after.
    /// </summary>
    public class LicenseChanged
    {
        public License LicenseBeforeChange { get; }

        public License LicenseAfterChange { get; }

        public LicenseChanged(License licenseBeforeChange, License licenseAfterChange)
        {
            LicenseBeforeChange = licenseBeforeChange;
            LicenseAfterChange = licenseAfterChange;
        }
    }
}
