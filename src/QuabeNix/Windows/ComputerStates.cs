/*
 * States of firmware, features, TPM, VBS, device encryption and DEP; every enum begins with
 * Unknown, value 0, so an unset field reads as Unknown.
 */
namespace QuabeNix.Windows
{
    public enum FirmwareType { Unknown, Legacy, Uefi }

    public enum FeatureStatus { Unknown, Enabled, Disabled, NotAvailable }

    public enum FeatureAvailability { Unknown, Available, NotAvailable }

    public enum TpmState { Unknown, NotPresent, Disabled, Enabled, Activated }

    public enum VbsStatus { Unknown, NotEnabled, EnabledNotRunning, EnabledAndRunning }

    public enum DeviceEncryptionStatus { Unknown, NotAvailable, Off, On }

    public enum DepPolicy { Unknown, AlwaysOff, AlwaysOn, OptIn, OptOut }
}
