using System.Reflection;

namespace QuabeNix.License
{
    /// <summary>The modes a product licence may be in; the scanner names only None.</summary>
    public enum AALicenseMode
    {
        None
    }

    /// <summary>The product licence, as the server records it in the Settings table (ProductLicense.Mode).</summary>
    public sealed class AAProductLicense
    {
        public static readonly PropertyInfo ModeProperty = typeof(AAProductLicense).GetProperty(nameof(Mode));

        public AALicenseMode Mode { get; set; }
    }
}
