/*
 * Collects one inventory snapshot of the local machine and writes it to SQLite tables named
 * Computer, Processors and MdmEnrollments. Scan is the entry point: it creates the tables, runs
 * the hardware device scanner, then gathers values from WMI, the registry, the event log and file
 * version data through the private helpers. It replaces the whole Computer table with a single
 * row, then adds processor details, patches that row with MS_SystemInformation values and records
 * MDM enrollments. Most firmware and security reads go through Timed, which logs how long each
 * read took and substitutes a fallback when it throws, so one failed source does not abort the
 * scan.
 */
using QuabeNix;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Units;
using QuabeNix.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace QuabeNix.GalmeVia
{
	/// <summary>
	/// Scan is the only public member; every other member is a private helper reached from Scan,
	/// directly or through another helper.
	/// </summary>
	[TargetScanner("Computer", "Computer Details")]
	internal sealed class ComputerTargetScanner:TargetScanner
	{
		/// <summary>
		/// The version is read from this fixed path, and only after the agent service has been
		/// found; an install elsewhere leaves the version empty even when the service runs.
		/// </summary>
		private const string ZALVOTOConnectAgentExecutablePath = @"C:\Program Files\ZALVOTO\ZALVOTOConnectAgent\zalvoto-connect-agent.exe";

		/// <summary>
		/// Raw DFStatus codes. The switch in GetDeepFreezeStatus compares the reported value
		/// against some of them exactly, with no bit masking, so a combined value that is not
		/// listed there falls to the Unknown label.
		/// </summary>
		private const UInt32 DF_WRKSTATION_STATUS_BASIC_WKS = 0xF0000000;
		private const UInt32 DF_WRKSTATION_STATUS_ERROR = 8;
		private const UInt32 DF_WRKSTATION_STATUS_FROZEN = 1;
		private const UInt32 DF_WRKSTATION_STATUS_FROZEN_APPLYING_BATCH_FILE = 514;
		private const UInt32 DF_WORKSTATION_STATUS_FROZEN_APPLYING_WINDOWS_UPDATE = 258;
		private const UInt32 DF_WRKSTATION_STATUS_NO_INPUT = 0x2000000;
		private const UInt32 DF_WRKSTATION_STATUS_FROZEN_LOCKED = 0x2000001;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED = 2;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED_LOCKED_2 = 0x8000002;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED_IN_MNTNC = 0x1000000;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED_LICENSE_EXP = 0x4000000;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED_LOCKED = 0x8000000;
		private const UInt32 DF_WRKSTATION_STATUS_TARGET = 16;
		private const UInt32 DF_WRKSTATION_STATUS_UNINSTALLED = 32;
		private const UInt32 DF_WRKSTATION_STATUS_THAWED_PERIOD = 1026;

		/// <summary>
		/// WMI namespaces for the TPM, virtualization-based security and volume encryption queries;
		/// each is passed to Wmi.QueryOne in place of its default namespace.
		/// </summary>
		private const String TpmNamespace = @"root\CIMV2\Security\MicrosoftTpm";
		private const String DeviceGuardNamespace = @"root\Microsoft\Windows\DeviceGuard";
		private const String VolumeEncryptionNamespace = @"ROOT\CIMV2\Security\MicrosoftVolumeEncryption";

		private void GetConnectAgentStatus(out Boolean agentRunning, out String agentVersion)// Get installed ZALVOTO Connect agent status and version. 
		{
			// These defaults are what the caller gets when the service is missing or cannot be
			// reached: not running, with an empty version.
			agentRunning = false;
			agentVersion = String.Empty;

			try
			{
				WriteLog("Checking for ZALVOTOConnectAgent service");
				// Constructing a ServiceController does not check that the service exists; reading
				// Status does, and throws InvalidOperationException for a missing service, which
				// the first catch below turns into a log line.
				using (var serviceController = new ServiceController("ZALVOTOConnectAgent"))
				{
					var status = serviceController.Status;
					agentRunning = status == ServiceControllerStatus.Running;
					WriteLog($"ZALVOTOConnectAgent service found. Status: {status}");

					// Version errors are caught here and not by the outer handlers, so a failed
					// file read cannot reset agentRunning, which is already set.
					try
					{
						if (File.Exists(ZALVOTOConnectAgentExecutablePath))
						{
							var version = FileVersionInfo.GetVersionInfo(ZALVOTOConnectAgentExecutablePath);
							// FileVersion is preferred, then ProductVersion; when both are empty,
							// the version stays an empty string, not null.
							agentVersion = !String.IsNullOrEmpty(version.FileVersion)
								? version.FileVersion
								: !String.IsNullOrEmpty(version.ProductVersion)
									? version.ProductVersion
									: String.Empty;
							WriteLog("ZALVOTOConnectAgent version: " + agentVersion);
						}
						else
						{
							WriteLog("ZALVOTOConnectAgent executable not found at " + ZALVOTOConnectAgentExecutablePath);
						}
					}
					catch ( Exception ex)
					{
						WriteLog("Unable to determine ZALVOTOConnectAgent version. " + ex.Message);
					}
				}
			}
			catch (InvalidOperationException)
			{
				WriteLog("ZALVOTOConnectAgent service not found");
			}
			catch (Win32Exception ex)
			{
				WriteLog("Unable to access ZALVOTOConnectAgent service. " + ex.Message);
			}
			catch (Exception ex)
			{
				WriteLog("Error checking ZALVOTOConnectAgent status. " + ex.Message);
			}
		}

		/// <summary>
		/// All three outputs start empty and stay empty if the WMI namespace, class or row is
		/// missing, or DFStatus cannot be converted, because any exception goes to the single catch
		/// at the end.
		/// </summary>
		private void GetDeepFreezeStatus(out String dfStatus, out String dfProductCode, out String dfVersion)
		{
			dfStatus = dfProductCode = dfVersion = String.Empty;

			try
			{
				WriteLog("select * from DeepFreeze");
				var row = Wmi.QueryOne(@"ROOT\Faronics", "select * from DeepFreeze");
				// DFStatus is converted through its string form, so a missing or non-numeric value
				// throws here, before any output is set.
				var dfStatusDword = Convert.ToUInt32(row["DFStatus"].AsString());

				WriteLog("DFStatus = {0:X} ({0})".FormatWith(dfStatusDword));
				WriteLog("\t'{0}'".FormatWith(row["DFStatus"].AsString()));

				// Faronics Deep Freeze Status Values
				// https://help.faronics.com/help/Deep_Freeze_for_Windows/English_US/Content/AppendicesToolkit/H_Status_Values.htm
				switch (dfStatusDword)
				{
					case DF_WRKSTATION_STATUS_FROZEN:
						dfStatus = "Frozen";
						break;
					case DF_WRKSTATION_STATUS_FROZEN_LOCKED:
						dfStatus = "Frozen and Locked";
						break;
					case DF_WRKSTATION_STATUS_THAWED:
						dfStatus = "Thawed";
						break;
					// Two distinct codes give the same label; the pair of maintenance codes below
					// is handled the same way.
					case DF_WRKSTATION_STATUS_THAWED_LOCKED_2:
					case DF_WRKSTATION_STATUS_THAWED_LOCKED:
						dfStatus = "Thawed and Locked";
						break;
					case DF_WRKSTATION_STATUS_THAWED_IN_MNTNC:
						dfStatus = "Thawed in Maintenance";
						break;
					case DF_WORKSTATION_STATUS_FROZEN_APPLYING_WINDOWS_UPDATE:
					case DF_WRKSTATION_STATUS_FROZEN_APPLYING_BATCH_FILE:
						dfStatus = "Frozen in Maintenance";
						break;
					case DF_WRKSTATION_STATUS_THAWED_LICENSE_EXP:
						dfStatus = "Thawed, License expired";
						break;
					case DF_WRKSTATION_STATUS_ERROR:
						dfStatus = "Error";
						break;
					case DF_WRKSTATION_STATUS_TARGET:
						dfStatus = "Seed";
						break;
					case DF_WRKSTATION_STATUS_UNINSTALLED:
						dfStatus = "Uninstalled";
						break;
					case DF_WRKSTATION_STATUS_THAWED_PERIOD:
						dfStatus = "Thawed Period";
						break;
					// Unlisted codes keep their hex value in the stored label, so a code of 0x40
					// is saved as "Unknown Status 0x40" and the raw value is not lost.
					default:
						WriteLog("unknown status 0x{0:X}".FormatWith(dfStatusDword));
						dfStatus = "Unknown Status 0x{0:X}".FormatWith(dfStatusDword);
						break;
				}
				// ProductCode and Version are read only after the status label is set, so a
				// failure on either leaves dfStatus filled and these two empty.
				dfProductCode = row["ProductCode"].AsString();
				dfVersion = row["Version"].AsString();
			}
			catch (Exception ex)
			{
				WriteLog("Unable to determine deep freeze. {0}".FormatWith(ex.Message));
			}
		}

		private FirmwareType GetFirmwareType() // Get current BIOS mode using GetFirmwareType.
		{
			// A failed native call or an exception both give FirmwareType.Unknown: the first
			// through the explicit return, the second through the fallback passed to Timed.
			return Timed("BIOS mode", () =>
			{
				int raw;
				if (!Win32.GetFirmwareType(out raw))
				{
					return FirmwareType.Unknown;
				}

				// Only the raw values 1 and 2 are mapped; any other value, including the ones the
				// API can report for unknown types, becomes Unknown.
				switch (raw)
				{
					case 1: // FirmwareTypeBios
						return FirmwareType.Legacy;
					case 2: // FirmwareTypeUefi
						return FirmwareType.Uefi;
					default:
						return FirmwareType.Unknown;
				}
			}, FirmwareType.Unknown);
		}

		private FeatureStatus GetSecureBootState() // Detect Secure Boot from the SecureBoot\State registry key.
		{
			return Timed("Secure Boot", () =>
			{
				using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
				{
					// A missing State key is reported as NotAvailable and kept apart from a key
					// that exists without a readable value, which gives Unknown.
					if (key == null)
					{
						return FeatureStatus.NotAvailable;
					}

					var value = key.GetValue("UEFISecureBootEnabled").AsInt();
					if (!value.HasValue)
					{
						return FeatureStatus.Unknown;
					}
					// Only the value 1 counts as enabled, so 0 or any other integer is reported as
					// Disabled.
					return value.Value == 1 ? FeatureStatus.Enabled : FeatureStatus.Disabled;
				}
			}, FeatureStatus.Unknown);
		}

		/// <summary>
		/// Codes from Win32_DeviceGuard.SecurityServicesRunning that DecodeSecurityServices turns
		/// into names; a code missing from this map is shown as its number.
		/// </summary>
		private static readonly Dictionary<Int32, String> _securityServices = new Dictionary<Int32, String>
		{
			{ 1, "Credential Guard" },
			{ 2, "Hypervisor enforced Code Integrity" },
			{ 3, "System Guard Secure Launch" },
			{ 4, "SMM Firmware Measurement" },
		};

		private void GetTpmInfo(out TpmState state, out String version, out String manufacturer) // Get TPM state/version/manufacturer from MicrosoftTpm.
		{
			// The result is an anonymous object so that three values can pass through Timed's
			// single return value; the fallback must have the same property names and types for
			// both to be one type.
			var result = Timed("TPM", () =>
			{
				var row = Wmi.QueryOne(TpmNamespace, "select * from Win32_Tpm");
				// No Win32_Tpm instance is treated as no TPM, which is kept apart from a failed
				// query; the failed query gives Unknown through the fallback.
				if (row == null)
				{
					return new { State = TpmState.NotPresent, Version = String.Empty, Manufacturer = String.Empty };
				}

				var isEnabled = row.GetValue("IsEnabled_InitialValue").AsBool();
				var isActivated = row.GetValue("IsActivated_InitialValue").AsBool();

				TpmState tpmState;
				// An unreadable IsEnabled value gives Unknown, false gives Disabled, and true
				// gives Activated when IsActivated is true; a missing IsActivated counts as false
				// and gives Enabled.
				if (!isEnabled.HasValue)
				{
					tpmState = TpmState.Unknown;
				}
				else if (isEnabled.Value == false)
				{
					tpmState = TpmState.Disabled;
				}
				else
				{
					tpmState = isActivated.GetValueOrDefault() ? TpmState.Activated : TpmState.Enabled;
				}

				// Only the first comma-separated part of SpecVersion is kept, so "2.0, 0, 1.38" is
				// stored as "2.0".
				var specVersion = row.GetValue("SpecVersion").AsString().SubstringBefore(',').Trim();

				return new
				{
					State = tpmState,
					Version = specVersion,
					Manufacturer = DecodeTpmManufacturer(row.GetValue("ManufacturerId"))
				};
			}, new { State = TpmState.Unknown, Version = String.Empty, Manufacturer = String.Empty });

			state = result.State;
			version = result.Version;
			manufacturer = result.Manufacturer;
		}

		private static String DecodeTpmManufacturer(Object manufacturerId)
		{
			// The manufacturer id is reported as a multi-character code (e.g. "MSFT").
			var raw = manufacturerId.AsLong();
			// A missing or zero id gives an empty string, not "0".
			if (raw == null || raw == 0)
			{
				return String.Empty;
			}

			// The value is split into four bytes, high byte first, with one character per byte;
			// for example 0x41424300 gives "ABC" plus a NUL, which Replace then removes before
			// Trim.
			var code = (UInt32)raw.Value;
			var decoded = new String(new[]
			{
				(Char)(code >> 24),
				(Char)(code >> 16 & 0xff),
				(Char)(code >> 8 & 0xff),
				(Char)(code & 0xff),
			}).Replace("\0", String.Empty).Trim();

			// If the decoded text is empty or has any non-printable character outside the range
			// 0x20 to 0x7E, the raw id is returned as a decimal string instead.
			return decoded.IsNotEmpty() && decoded.All(item => item >= 0x20 && item <= 0x7e)
				? decoded
				: raw.Value.ToString(CultureInfo.InvariantCulture);
		}

		private void GetDeviceGuardStatus(out VbsStatus status, out String servicesRunning)// Get Virtualization based security status from DeviceGuard. 
		{
			var result = Timed("Virtualization-based Security", () =>
			{
				var row = Wmi.QueryOne(DeviceGuardNamespace, "select * from Win32_DeviceGuard");
				// A missing Win32_DeviceGuard row is reported as NotEnabled with no services,
				// while a query that throws falls back to Unknown.
				if (row == null)
				{
					return new { Status = VbsStatus.NotEnabled, Services = String.Empty };
				}

				// A missing or null status value matches the discard arm and gives Unknown.
				var vbsStatus = row.GetValue("VirtualizationBasedSecurityStatus").AsInt() switch
				{
					0 => VbsStatus.NotEnabled,
					1 => VbsStatus.EnabledNotRunning,
					2 => VbsStatus.EnabledAndRunning,
					_ => VbsStatus.Unknown,
				};

				return new { Status = vbsStatus, Services = DecodeSecurityServices(row.GetValue("SecurityServicesRunning")) };
			}, new { Status = VbsStatus.Unknown, Services = String.Empty });

			status = result.Status;
			servicesRunning = result.Services;
		}

		private static String DecodeSecurityServices(Object services)
		{
			// SecurityServicesRunning arrives via WMI as an array of codes.
			var codes = services as Array;
			// Any value that is not an array, including null, gives an empty string.
			if (codes == null)
			{
				return String.Empty;
			}

			// Each element is converted to an int, mapped through _securityServices when it is a
			// known code and otherwise printed as a number, then joined with a comma and a space;
			// for example {1, 7} gives "Credential Guard, 7".
			return codes
				.Cast<Object>()
				.Select(item => item.Reflect().AsInt())
				.Select(code => _securityServices.TryGetValue(code, out var name) ? name : code.ToString(CultureInfo.InvariantCulture))
				.ToList()
				.JoinWith(", ");
		}

		private DeviceEncryptionStatus GetDeviceEncryptionStatus()// Get Device Encryption (BitLocker) protection status for the system drive. 
		{
			return Timed("Device Encryption", () =>
			{
				var systemDrive = Environment.GetEnvironmentVariable("SystemDrive").AsString();
				// Without SystemDrive there is no drive letter to filter on, so the status is
				// Unknown without a query being made.
				if (systemDrive.IsEmpty())
				{
					return DeviceEncryptionStatus.Unknown;
				}

				// The drive letter is passed through Wmi.Escape before being placed inside the WQL
				// quotes; a value such as "C:" selects the Win32_EncryptableVolume row for that
				// drive.
				var row = Wmi.QueryOne(
					VolumeEncryptionNamespace,
					@"select ProtectionStatus from Win32_EncryptableVolume where DriveLetter = '{0}'".FormatWith(Wmi.Escape(systemDrive)));
				if (row == null)
				{
					return DeviceEncryptionStatus.NotAvailable;
				}

				// ProtectionStatus 0 and 1 map to Off and On; any other or missing value gives
				// Unknown, while a missing volume row has already given NotAvailable.
				return row.GetValue("ProtectionStatus").AsInt() switch
				{
					0 => DeviceEncryptionStatus.Off,
					1 => DeviceEncryptionStatus.On,
					_ => DeviceEncryptionStatus.Unknown,
				};
			}, DeviceEncryptionStatus.Unknown);
		}

		private String GetHalVersion() // HAL version is the file version of the HAL (hal.dll) in the system directory.
		{
			return Timed("HAL version", () =>
			{
				var systemRoot = Environment.GetEnvironmentVariable("SystemRoot").AsString();
				if (systemRoot.IsEmpty())
				{
					return String.Empty;
				}

				// A 32-bit process on a 64-bit system is redirected from System32 to the 32-bit
				// system folder, so Sysnative is used to reach the native hal.dll.
				var systemDirectory = SystemInfo.Is64Bit && !Environment.Is64BitProcess ? "Sysnative" : "System32";
				var halPath = Path.Combine(systemRoot, systemDirectory, "hal.dll");
				if (!File.Exists(halPath))
				{
					return String.Empty;
				}

				// A missing SystemRoot or a missing file gives an empty string, the same as the
				// Timed fallback.
				return FileVersionInfo.GetVersionInfo(halPath).FileVersion.AsString();
			}, String.Empty);
		}

		// Resolve the hexadecimal LCID reported by Win32_OperatingSystem.Locale to a display name.
		private String GetSystemLocale(String locale)
		{
			if (locale.IsEmpty())
			{
				return String.Empty;
			}
			try
			{
				// The locale string is parsed as hexadecimal; for example "0409" becomes 1033
				// before the CultureInfo lookup, and a value that does not parse or names no known
				// culture is logged and stored as empty.
				return new CultureInfo(Convert.ToInt32(locale, 16)).DisplayName;
			}
			catch (Exception ex)
			{
				WriteLog("Unable to resolve locale '" + locale + "'. " + ex.Message);
				return String.Empty;
			}
		}

		// Run a non-critical read, log how long it took and return the fallback when it fails.
		private T Timed<T>(String name, Func<T> read, T fallback)
		{
			// The stopwatch starts before the read, so the logged time covers the whole delegate,
			// including a call that ends by throwing.
			var stopwatch = Stopwatch.StartNew();
			try
			{
				var result = read();
				WriteLog("{0} took {1}ms".FormatWith(name, stopwatch.ElapsedMilliseconds));
				return result;
			}
			catch (Exception ex)
			{
				WriteLog("{0} failed after {1}ms. {2}".FormatWith(name, stopwatch.ElapsedMilliseconds, ex.Message));
				// Only the message goes to the scan log; the full exception goes to the debug log,
				// and the caller gets the fallback with no sign that the read failed.
				Log.Current.Debug(ex);
				return fallback;
			}
		}

		private Boolean GetSMBv1ClientStatus([NotNull] Version osVersion)// Fetch client side SMBv1 status. 
		{
			try
			{
				// The optional feature check comes first; if it throws, the exception is only
				// written to the debug log and the registry check still runs.
				var smbOptionalFeature = Wmi.QueryOne("select Name, InstallState from Win32_OptionalFeature where Name = 'SMB1Protocol'");
				WriteLog("SMB OptionalFeature : {0} : {1}".FormatWith(smbOptionalFeature?["Name"].AsString(), smbOptionalFeature?["InstallState"].AsInt(1)));
				if (smbOptionalFeature != null)
				{
					// A missing InstallState defaults to 1, so only a feature row whose state is
					// read as something other than 1 returns false here; a missing row leaves the
					// decision to the registry.
					if (smbOptionalFeature["InstallState"].AsInt(1) != 1)
					{
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Current.Debug(ex);
			}

			// A missing Start value defaults to 1, and only a value of 4 turns the client off; any
			// other value, or no value, reports the client as enabled.
			var startType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\mrxsmb10", "Start", 1).AsInt();
			WriteLog("mrxsmb10 value {0}".FormatWith(startType));
			if (startType.HasValue && startType.Value == 0x4) // 4 = SERVICE_DISABLED
			{
				return false;
			}

			return true;
		}

		private Boolean GetSMBv1ServerStatus([NotNull] Version osVersion)// Fetch server side SMBv1 status.
		{
			// Starting from enabled means that if no source can be read, SMBv1 is reported as on.
			var isEnabled = true;

			// On Windows 8 or Server 2012 and greater we can read the effective state via the MSFT_SmbServerConfiguration WMI class.
			// https://docs.microsoft.com/en-us/windows/desktop/SmbWmi/msft-smbserverconfiguration
			if (osVersion >= new Version(6, 2))
			{
				try
				{
					// The MSFT_SmbServerConfiguration class is queried only on version 6.2 or
					// later; a ManagementException leaves isEnabled true and hands the decision to
					// the registry value below.
					using var configuration = new ManagementClass(@"\ROOT\Microsoft\Windows\SMB", "MSFT_SmbServerConfiguration", null);
					var output = configuration.CallMethod("GetConfiguration")?["Output"] as ManagementBaseObject;
					// A missing Output object, or a missing EnableSMB1Protocol value, both keep
					// the server reported as enabled.
					isEnabled = output is null || output["EnableSMB1Protocol"].AsBool(true);
				}
				catch (ManagementException)
				{
				}
			}

			// A setting of "0" means that LanmanServer is configured not to use SMBv1, which is what we want.
			if (isEnabled)
			{
				// The registry is read only while the state still counts as enabled, so a false
				// from WMI is final; a missing SMB1 value defaults to 1, which keeps it enabled.
				var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 1).AsInt();
				isEnabled = value != 0;
			}

			WriteLog("SMB1 Server value {0}".FormatWith(isEnabled));
			return isEnabled;
		}

		private Object GetIEVersion()
		{
			WriteLog("GetIEVersion");
			// svcVersion is tried first, then Version, then the IE value under Version Vector; the
			// first non-empty one wins.
			var regIeVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\", "svcVersion", string.Empty).AsString();
			if (regIeVersion.IsEmpty())
				regIeVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\", "Version", string.Empty).AsString();
			if (regIeVersion.IsEmpty())
				regIeVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Version Vector", "IE", string.Empty).AsString();

			// When the text parses to a non-default Version, it is replaced by that Version's
			// ToString form; text that does not parse is returned as it was read.
			if (regIeVersion.AsVersion() != new Version())
				regIeVersion = regIeVersion.AsVersion().ToString();
			return regIeVersion;
		}

		private Int64 GetInstalledMemory() // Sum of the capacities of the installed memory modules.
		{
			WriteLog("GetInstalledMemory");
			try
			{
				// Capacity is summed over every Win32_PhysicalMemory row; any failure returns 0,
				// which Scan treats as the signal to use TotalPhysicalMemory instead.
				return Wmi.Query("select Capacity from Win32_PhysicalMemory").Sum(item => Assertion.NotNull(item)["Capacity"].Reflect().AsLong());
			}
			catch (Exception ex)
			{
				Log.Current.Debug(ex);
				return 0;
			}
		}

		/// <summary>
		/// Checks three registry sources. Each hit adds a short phrase to the simple reason,
		/// separated by ", ", and lines to the detailed reason. The result is true only when at
		/// least one source added a simple reason.
		/// </summary>
		private Boolean GetNeedsReboot(out StringBuilder sbSimpleReasonForReboot, out StringBuilder sbDetailedReasonForReboot)
		{
			sbSimpleReasonForReboot = new StringBuilder(String.Empty);
			sbDetailedReasonForReboot = new StringBuilder(String.Empty);

			WriteLog("GetNeedsReboot");

			// Windows Update detection comes first, before the Pending File Rename Operation verification.
			var regKeyForRebootRequired = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
			using (var rebootRequiredKey = Registry.LocalMachine.OpenSubKey(regKeyForRebootRequired))
			{
				// The key is missing when no Windows Update reboot is needed.
				if (rebootRequiredKey != null && rebootRequiredKey.GetValueNames().IsNotEmpty())
				{
					sbSimpleReasonForReboot.Append("Windows Updates asked for a reboot");
					sbDetailedReasonForReboot.AppendLine(@"Windows Updates [Found: HKLM\" + regKeyForRebootRequired + "]");
				}
			}

			var rebootNeededDetailedReasonTruncated = false;
			// Length is checked before each rename entry is appended, so the detail text can run
			// past this limit by one entry before the loop stops.
			var maximumDetailedReasonForRebootLength = 2000;
			// Verification of Pending File Rename Operation. 
			regKeyForRebootRequired = @"SYSTEM\CurrentControlSet\Control\Session Manager";
			using (var rebootRequiredKey = Registry.LocalMachine.OpenSubKey(regKeyForRebootRequired))
			{
				if (rebootRequiredKey != null)
				{
					var renameOperations = rebootRequiredKey.GetValue("PendingFileRenameOperations", null);
					// A multi-string registry value arrives as string[]; any other type is turned
					// into text and split into lines, so both forms produce the same list.
					var renameOperationsList = renameOperations as string[] ?? renameOperations.AsString().SplitLines(false).ToArray();

					// Filter out entries known to be false positives.
					renameOperationsList = renameOperationsList
						.Select(item => item.Trim())
						.Where(item => item.IsNotEmpty())
						.Where(item => !IsRenameOperationExcluded(item))
						.ToArray();

					// After trimming, dropping empty entries and applying
					// IsRenameOperationExcluded, an empty list adds no reason even when the value
					// itself is present.
					if (renameOperationsList.IsNotEmpty())
					{
						if (sbSimpleReasonForReboot.Length > 0)
						{
							sbSimpleReasonForReboot.Append(", ");
						}

						sbSimpleReasonForReboot.Append("Updating core OS Files (pending reboot)");

						sbDetailedReasonForReboot.AppendLine(@"HKLM\" + regKeyForRebootRequired + @"\PendingFileRenameOperations contains...");
						foreach (var renameOperation in renameOperationsList)
						{
							// For example, with 1995 characters already written, the next entry is
							// still appended; the check after it sees more than 2000 characters
							// and stops the loop.
							if (sbDetailedReasonForReboot.Length > maximumDetailedReasonForRebootLength)
							{
								rebootNeededDetailedReasonTruncated = true;
								break;
							}

							sbDetailedReasonForReboot.AppendLine("\t" + renameOperation);
						}
					}
				}
			}

			// Verification of Software Update Installation. 
			regKeyForRebootRequired = @"SOFTWARE\Microsoft\Updates\UpdateExeVolatile";
			using (var rebootRequiredKey = Registry.LocalMachine.OpenSubKey(regKeyForRebootRequired))
			{
				if (rebootRequiredKey != null)
				{
					var regValueFlags = rebootRequiredKey.GetValue("Flags", null).AsLong();
					// Only Flags values 1, 2 and 3 are read as pending work; a missing value or
					// any other number adds nothing.
					if (regValueFlags.IsOneOf(1, 2, 3))
					{
						if (sbSimpleReasonForReboot.Length > 0)
						{
							sbSimpleReasonForReboot.Append(", ");
						}

						// The default arm covers only the value 3, because the IsOneOf check above
						// has already limited the value to 1, 2 or 3.
						switch (regValueFlags)
						{
							case 1:
								sbSimpleReasonForReboot.Append("A software update removal is pending a reboot");
								break;
							case 2:
								sbSimpleReasonForReboot.Append("A software update installation is pending a reboot");
								break;
							default:
								sbSimpleReasonForReboot.Append("Both an installation and a removal are pending a reboot");
								break;
						}

						sbDetailedReasonForReboot.AppendLine($@"HKLM\{regKeyForRebootRequired}\Flags contains {regValueFlags}");
					}
				}
			}

			// The truncation note goes at the very end, after the update flags line, so it follows
			// every source rather than only the rename list.
			if (rebootNeededDetailedReasonTruncated)
			{
				sbDetailedReasonForReboot.AppendLine();
				sbDetailedReasonForReboot.AppendLine("Detailed Reason For Reboot exceeded {0} characters. Truncated for length...".FormatWith(maximumDetailedReasonForRebootLength));
			}
			

			// The detail text is never the deciding factor, because every source that writes a
			// detail line also writes a simple reason.
			return sbSimpleReasonForReboot.Length > 0;
		}

		private DataRow GetOS()
		{
			// On Windows 10 and later, append the update build revision (UBR) and use the release id / display version as service pack.
			WriteLog("select * from Win32_OperatingSystem");
			// The returned DataRow is changed in memory for version 10 and later; other versions,
			// and rows with an empty Version, come back as WMI reported them.
			var row = Wmi.QueryOne("select * from Win32_OperatingSystem");
			var version = row["Version"].AsString();
			if (version.IsEmpty() || version.AsVersion().IsOlderThan(new Version(10, 0)))
			{
				return row;
			}

			var registryValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\", "UBR", string.Empty).AsString();
			if (registryValue.IsNotEmpty())
			{
				// The UBR value is appended as a fourth version part; for example "10.0.19045"
				// with a UBR of "3803" becomes "10.0.19045.3803".
				row["Version"] = "{0}.{1}".FormatWith(version, registryValue);
			}

			registryValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\", "ReleaseId", string.Empty).AsString();
			if (registryValue.IsNotEmpty())
			{
				row["ServicePackMajorVersion"] = registryValue;
			}

			// DisplayVersion is read after ReleaseId and overwrites it when present, so
			// ServicePackMajorVersion ends up holding the newer of the two values when both exist.
			registryValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\", "DisplayVersion", string.Empty).AsString();
			if (registryValue.IsNotEmpty())
			{
				row["ServicePackMajorVersion"] = registryValue;
			}

			return row;
		}

		private String GetPSVersion()
		{
			WriteLog("GetPSVersion");
			// The PowerShellEngine key for engine 3 is tried first, then the one for engine 1.
			// Text that parses to a non-default Version is normalised, and other text is returned
			// unchanged.
			var psVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Powershell\3\PowerShellEngine\", "PowerShellVersion", string.Empty).AsString();
			if (psVersion.IsEmpty())
				psVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Powershell\1\PowerShellEngine\", "PowerShellVersion", string.Empty).AsString();

			if (psVersion.AsVersion() != new Version())
				psVersion = psVersion.AsVersion().ToString();
			return psVersion;
		}

		/// <summary>
		/// Maps Win32_SystemEnclosure.ChassisTypes codes to names; the static constructor fills it
		/// once, before any instance uses it.
		/// </summary>
		private static readonly Dictionary<UInt16, String> _chassisTypes = new Dictionary<UInt16, string>();

		static ComputerTargetScanner()
		{
			_chassisTypes[0] = "Virtual";
			_chassisTypes[1] = "Other";
			_chassisTypes[2] = "Unknown";
			_chassisTypes[3] = "Desktop";
			_chassisTypes[4] = "Low Profile Desktop";
			_chassisTypes[5] = "Pizza Box";
			_chassisTypes[6] = "Mini Tower";
			_chassisTypes[7] = "Tower";
			_chassisTypes[8] = "Portable";
			_chassisTypes[9] = "Laptop";
			_chassisTypes[10] = "Notebook";
			_chassisTypes[11] = "Hand Held";
			_chassisTypes[12] = "Docking Station";
			_chassisTypes[13] = "All in One";
			_chassisTypes[14] = "Sub Notebook";
			_chassisTypes[15] = "Space-Saving";
			_chassisTypes[16] = "Lunch Box";
			_chassisTypes[17] = "Main System Chassis";
			_chassisTypes[18] = "Expansion Chassis";
			_chassisTypes[19] = "Sub Chassis";
			_chassisTypes[20] = "Bus Expansion Chassis";
			_chassisTypes[21] = "Peripheral Chassis";
			_chassisTypes[22] = "Storage Chassis";
			_chassisTypes[23] = "Rack Mount Chassis";
			_chassisTypes[24] = "Sealed-Case PC";
			_chassisTypes[25] = "Multi-system";
			_chassisTypes[26] = "Compact PCI";
			_chassisTypes[27] = "Advanced TCA";
			_chassisTypes[28] = "Blade";
			_chassisTypes[29] = "Blade Enclosure";
			_chassisTypes[30] = "Tablet";
			_chassisTypes[31] = "Convertible";
			_chassisTypes[32] = "Detachable";
			_chassisTypes[33] = "IoT Gateway";
			_chassisTypes[34] = "Embedded PC";
			_chassisTypes[35] = "Mini PC";
			_chassisTypes[36] = "Stick PC";
		}

		private String GetChassis(UInt16[] types)
		{
			if (types == null)
			{
				return String.Empty;
			}
			// Codes are sorted, then looked up, and any code that yields no name is dropped; for
			// example {10, 3} gives "Desktop, Notebook".
			return types
						.OrderBy(item => item)
						.Select(item => _chassisTypes.GetValue(item))
						.Where(item => item.IsNotEmpty())
						.JoinWith(", ");
		}

		/// <summary>
		/// The BIOS serial is used when it is non-empty and all ASCII, then the baseboard serial
		/// under the same test; otherwise the longer of the two is returned, with the BIOS serial
		/// winning a tie. A null baseBoard counts as an empty serial.
		/// </summary>
		private String GetSerialNumber(DataRow bios, DataRow baseBoard)
		{
			var serialNumber = bios["SerialNumber"].AsString();
			// When the serial number has only ASCII characters, use it
			if (serialNumber.IsNotEmpty() && serialNumber.HasOnlyASCII()) return serialNumber;

			// Try the baseboard serial number
			var baseBoardSerialNumber = baseBoard?.GetValue("SerialNumber").AsString() ?? String.Empty;
			if (baseBoardSerialNumber.IsNotEmpty() && baseBoardSerialNumber.HasOnlyASCII()) return baseBoardSerialNumber;

			// If neither are in ASCII, use whichever one is longer
			return baseBoardSerialNumber.Length > serialNumber.Length
				? baseBoardSerialNumber
				: serialNumber;
		}

		/// <summary>
		/// Returns the detected framework versions joined with ", ", together with the Release
		/// value under v4\Full, which is kept as a separate number.
		/// </summary>
		private (String, Int32) GetDotNetVersions()
		{
			WriteLog("get .net versions");
			// https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx
			var result = new List<String>();
			var ndpKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Active Setup\Installed Components\{78705f0d-e8db-4b2d-8193-982bdda15ecd}";
			// Version 1.0 is detected from an Active Setup component key rather than from the NDP
			// keys used for later versions.
			if (Registry.GetValue(ndpKey, "Version", null).AsString() == "1.0.3705.0")
				result.Add("1.0");
			if (Registry.GetValue(ndpKey, "Version", null).AsString() == "1.0.3705.1")
				result.Add("1.0 SP 1");

			ndpKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP";

			// A version is listed only when its Install value is 1; an SP value of 0 adds no
			// suffix, so "1.1" or "1.1 SP 1" is stored.
			if (Registry.GetValue(Path.Combine(ndpKey, "v1.1.4322"), "Install", null).AsInt() == 1)
			{
				var servicePack = Registry.GetValue(Path.Combine(ndpKey, "v1.1.4322"), "SP", null).AsInt();
				result.Add("1.1" + (servicePack == 0 ? "" : $" SP {servicePack}"));
			}

			if (Registry.GetValue(Path.Combine(ndpKey, @"v2.0.50727"), "Install", null).AsInt() == 1)
			{
				var servicePack = Registry.GetValue(Path.Combine(ndpKey, @"v2.0.50727"), "SP", null).AsInt();
				result.Add("2.0" + (servicePack == 0 ? "" : $" SP {servicePack}"));
			}

			if (Registry.GetValue(Path.Combine(ndpKey, @"v3.0"), "Install", null).AsInt() == 1)
			{
				var servicePack = Registry.GetValue(Path.Combine(ndpKey, @"v3.0"), "SP", null).AsInt();
				result.Add("3.0" + (servicePack == 0 ? "" : $" SP {servicePack}"));
			}

			if (Registry.GetValue(Path.Combine(ndpKey, @"v3.5"), "Install", null).AsInt() == 1)
			{
				var servicePack = Registry.GetValue(Path.Combine(ndpKey, @"v3.5"), "SP", null).AsInt();
				result.Add("3.5" + (servicePack == 0 ? "" : $" SP {servicePack}"));
			}

			if (Registry.GetValue(Path.Combine(ndpKey, @"v4\Client"), "Install", null).AsInt() == 1)
				result.Add("4.0 Client");

			if (Registry.GetValue(Path.Combine(ndpKey, @"v4\Full"), "Install", null).AsInt() == 1)
				result.Add("4.0 Full");

			// Release is read even when v4\Full is missing, in which case the second element
			// carries whatever AsInt returns for a missing value.
			var releaseDword = Registry.GetValue(Path.Combine(ndpKey, @"v4\Full"), "Release", null).Reflect().AsInt();

			return (result.JoinWith(", "), releaseDword);
		}

		private void ScanProcessor()
		{
			WriteLog("ScanProcessor");
			var rows = Wmi.Query("select * from Win32_Processor");
			if (rows.IsNotEmpty())
			{
				// Every Win32_Processor row adds to the count, but all other columns come only
				// from the first row, so a multi-socket machine is stored as a single Processors
				// row.
				var totalProcessors = rows.Count();
				var row = rows.First();
				var assetTag = row.GetValue("AssetTag").AsString();
				var description = row["Description"].AsString();
				// L2 cache is always in kilobytes
				var l2Cache = row["L2CacheSize"].AsLong() * ByteMeasure.Kilobyte.Size;
				// L3 cache is also in kilobytes
				var l3Cache = row.GetValue("L3CacheSize").AsLong() * ByteMeasure.Kilobyte.Size;
				var manufacturer = row.GetValue("Manufacturer").AsString();
				var maxClockSpeed = row.GetValue("MaxClockSpeed").AsInt();
				var name = row.GetValue("Name").AsString();
				var totalCores = row.GetValue("NumberOfCores").AsInt();
				var totalLogicalProcessors = row.GetValue("NumberOfLogicalProcessors").AsInt();
				var numberOfEnabledCore = row.GetValue("NumberOfEnabledCore").AsInt();
				var architecture = GetProcessorArchitecture(row.GetValue("Architecture"));
				var vmMonitorModeExtensions = ToFeatureStatus(row.GetValue("VMMonitorModeExtensions").AsBool());
				var virtualizationFirmwareEnabled = ToFeatureStatus(row.GetValue("VirtualizationFirmwareEnabled").AsBool());
				var secondLevelAddressTranslationExtensions = ToFeatureStatus(row.GetValue("SecondLevelAddressTranslationExtensions").AsBool());

				using (var db = DatabaseManager.Current.Connect())
				{
					// Column names and values are matched by position, so any change to this
					// column string must keep the same order as the value list below.
					db.Insert("Processors", "AssetTag, Description, L2Cache, L3Cache, Manufacturer, ProcessorSpeed, Name, TotalProcessors, " +
						"PhysicalCores, LogicalCores, EnabledCores, Architecture, VMMonitorModeExtensions, VirtualizationFirmwareEnabled, " +
						"SecondLevelAddressTranslation",
						// When parsing CSV, quotes will mess things up
						assetTag, description, l2Cache, l3Cache, manufacturer, maxClockSpeed, Utility.CleanSpecial(name), totalProcessors,
						totalCores, totalLogicalProcessors, numberOfEnabledCore, architecture,
						vmMonitorModeExtensions.ToString(), virtualizationFirmwareEnabled.ToString(), secondLevelAddressTranslationExtensions.ToString());
				}
			}
		}

		/// <summary>
		/// A missing value gives Unknown, kept apart from an explicit false, which gives Disabled.
		/// </summary>
		private static FeatureStatus ToFeatureStatus(Boolean? value)
		{
			if (!value.HasValue)
			{
				return FeatureStatus.Unknown;
			}

			if (!value.Value)
			{
				return FeatureStatus.Disabled;
			}
			return FeatureStatus.Enabled;
		}

		private static FeatureAvailability ToFeatureAvailability(Boolean? value)
		{
			if (!value.HasValue)
			{
				return FeatureAvailability.Unknown;
			}
			if (!value.Value)
			{
				return FeatureAvailability.NotAvailable;
			}
			return FeatureAvailability.Available;
		}

		/// <summary>
		/// Values 0 to 3 map to policies; a missing value or any other number gives Unknown.
		/// </summary>
		private static DepPolicy ToDepPolicy(Int32? value)
		{
			if (value.HasValue)
			{
				switch (value.Value)
				{
					case 0: // Win32_OperatingSystem.DataExecutionPrevention_SupportPolicy = AlwaysOff
						return DepPolicy.AlwaysOff;
					case 1: // Win32_OperatingSystem.DataExecutionPrevention_SupportPolicy = AlwaysOn
						return DepPolicy.AlwaysOn;
					case 2: // Win32_OperatingSystem.DataExecutionPrevention_SupportPolicy = OptIn
						return DepPolicy.OptIn;
					case 3: // Win32_OperatingSystem.DataExecutionPrevention_SupportPolicy = OptOut
						return DepPolicy.OptOut;
				}
			}
			return DepPolicy.Unknown;
		}

		private DateTime? GetBiosReleaseDate() // ReleaseDate starts with a yyyyMMdd date.
		{
			return Timed("BIOS release date", () =>
			{
				// Win32_BIOS is queried again here, reading only ReleaseDate with a limit of one
				// result, and not from the bios row that Scan already holds.
				var bios = Wmi.QueryManagementObjects(@"root\cimv2", "select ReleaseDate from Win32_BIOS", 1).FirstOrDefault();
				var releaseDate = bios?["ReleaseDate"].AsString();
				// Only the first eight characters are parsed; a value that is missing, shorter
				// than eight characters or not a valid yyyyMMdd date gives null.
				if (releaseDate == null || releaseDate.Length < 8)
				{
					return default(DateTime?);
				}
				return DateTime.TryParseExact(releaseDate.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out var parsed) ? parsed : default(DateTime?);
			}, null);
		}

		private static String JoinVersionParts(Object major, Object minor) // Join major/minor version parts (e.g. SMBIOSMajorVersion/SMBIOSMinorVersion).
		{
			// A missing major part gives an empty string, while a missing minor part becomes 0;
			// for example major 3 with no minor gives "3.0".
			var majorInt = major.AsInt();
			if (!majorInt.HasValue)
			{
				return String.Empty;
			}
			return "{0}.{1}".FormatWith(majorInt.Value, minor.AsInt(0));
		}

		private static String GetProcessorArchitecture(Object architectureValue)
		{
			// The host check comes before the WMI value and overrides it, so an ARM64 host always
			// reports ARM64.
			if (SystemInfo.IsArm64)
			{
				return "64-bit (ARM64)";
			}

			if (architectureValue is null || architectureValue is DBNull)
			{
				return String.Empty;
			}

			// Codes other than 0, 5, 6, 9 and 12 give an empty string.
			switch (architectureValue.AsInt())
			{
				case 0: return "32-bit (x86)";
				case 5: return "32-bit (ARM)";
				case 6: return "64-bit (Itanium)";
				case 9: return "64-bit (x64)";
				case 12: return "64-bit (ARM64)";
				default: return String.Empty;
			}
		}

		private static void Schema()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				// The Computer column list has to cover every column named in Scan's insert and in
				// ScanMsSystemInformation's update.
				db.Schema.CreateTable("Computer", "ComputerId", "Name", "HostName", "BootTime", "Manufacturer", "Model", "Memory", "OSName", "OSVersion", "OSServicePack",
					"SerialNumber", "OSInstallDate", "OSSerialNumber", "SystemDrive", "IEVersion", "OSArchitecture", "Description", "CurrentUser", "ADFirstName", "ADLastName",
					"ADDisplayName", "ADDisplayNameError", "TimeZone", "BiosVersion", "BiosManufacturer", "DotNetVersions", "DotNetVersionDWord", "NeedsReboot", "BiosAssetTag",
					"SystemFamily", "SystemVersion", "SystemSku", "Chassis", "PSVersion", "DFStatus", "DFProductCode", "DFVersion", "SMBv1Enabled", "SMBv1ClientEnabled",
					"SimpleReasonForReboot", "DetailedReasonForReboot", "ConnectAgentRunning", "ConnectAgentVersion", "WindowsDirectory", "SystemDirectory", "BootDevice",
					"SystemLocale", "DataExecutionPrevention", "DataExecutionPreventionPolicy", "HalVersion", "SystemType", "BiosReleaseDate", "SmbiosVersion",
					"EmbeddedControllerVersion", "BiosMode", "BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion", "SecureBootState", "TpmState", "TpmVersion",
					"TpmManufacturer", "VirtualizationBasedSecurity", "VbsServicesRunning", "DeviceEncryptionStatus");

				db.Schema.CreateTable("Processors", null, "AssetTag", "Description", "L2Cache", "L3Cache", "Manufacturer", "ProcessorSpeed", "Name", "TotalProcessors",
					"PhysicalCores", "LogicalCores", "EnabledCores", "Architecture", "VMMonitorModeExtensions", "VirtualizationFirmwareEnabled",
					"SecondLevelAddressTranslation");

				db.Schema.CreateTable("MdmEnrollments", null, "EnrollmentId", "Provider", "Upn", "DiscoveryUrl");
			}
		}

		/// <summary>
		/// The order matters: the tables must exist before any insert, the Computer row must be
		/// inserted before ScanMsSystemInformation updates it, and the old row is deleted just
		/// before the insert so the table holds one row.
		/// </summary>
		public override void Scan()
		{
			WriteLog("init schema");
			Schema();

			WriteLog("Scan hardware devices");
			// The hardware device scan runs before the Computer row is built, using its own
			// scanner instance.
			new HardwareDevicesTargetScanner().Scan();

			using (var db = DatabaseManager.Current.Connect())
			{
				WriteLog("select * from Win32_ComputerSystem");
				var computerSystem = Wmi.QueryOne("select * from Win32_ComputerSystem");
				var os = GetOS();

				var manufacturer = Utility.CleanSpecial(computerSystem["Manufacturer"].AsString()).Trim();
				var model = Utility.CleanSpecial(computerSystem["Model"].AsString()).Trim();
				var memory = GetInstalledMemory();
				// A zero total from the memory modules, whether from failure or from no rows,
				// falls back to TotalPhysicalMemory.
				if (memory == 0)
				{
					memory = computerSystem["TotalPhysicalMemory"].Reflect().AsLong();
				}
				var systemType = computerSystem.GetValue("SystemType").AsString().Trim();

				// Only the text before the first '|' in the OS name is kept.
				var osName = Utility.CleanSpecial(os["Name"].AsString()).SubstringBefore('|').Trim();
				var serialNumber = os["SerialNumber"].AsString().Trim();
				var windowsDirectory = os.GetValue("WindowsDirectory").AsString();
				var systemDirectory = os.GetValue("SystemDirectory").AsString();
				var bootDevice = os.GetValue("BootDevice").AsString();
				var systemLocale = GetSystemLocale(os.GetValue("Locale").AsString());
				var dataExecutionPrevention = ToFeatureAvailability(os.GetValue("DataExecutionPrevention_Available").AsBool());
				var dataExecutionPreventionPolicy = ToDepPolicy(os.GetValue("DataExecutionPrevention_SupportPolicy").AsInt());
				var halVersion = GetHalVersion();

				DateTime? bootTime;
				// A boot time from the event log is preferred; only when none is found is the WMI
				// LastBootUpTime used, and both are converted to universal time.
				if (EventLogHelper.TryGetLocalBootUpTimeFromEventLog(out var bootUpTimeFromEventLog))
				{
					WriteLog("Last Boot-up Time by Event Log (Event ID 6009): '{0}', ".FormatWith(bootUpTimeFromEventLog) +
							"after conversion: '{0}'".FormatWith(bootUpTimeFromEventLog.AsUniversalTime()));
					bootTime = bootUpTimeFromEventLog.AsUniversalTime();
				}
				else
				{
					bootTime = os["LastBootUpTime"].AsDateTime().AsUniversalTime();
					WriteLog($"LastBootUpTime '{os["LastBootUpTime"].AsString()}' after conversion: '{bootTime}'");
				}

				var osVersion = os["Version"].AsString();
				var osServicePack = os["ServicePackMajorVersion"].AsString();
				var installDate = os["InstallDate"].AsDateTime().AsUniversalTime();
				WriteLog("get environment variable SystemDrive");
				// Only the first character of SystemDrive is stored; for example "C:" is stored as
				// 'C'.
				var systemDrive = Environment.GetEnvironmentVariable("SystemDrive").AsString().FirstOrDefault();

				WriteLog("select * from Win32_BIOS");
				var bios = Wmi.QueryOne("select * from Win32_BIOS");

				// A failed baseboard query leaves baseBoard null, and every later use of it goes
				// through ?. with an empty-string fallback.
				DataRow baseBoard = null;
				try
				{
					WriteLog("select * from Win32_BaseBoard");
					baseBoard = Wmi.QueryOne("select * from Win32_BaseBoard");
				}
				catch (Exception ex)
				{
					WriteLog("Win32_BaseBoard: " + ex.Message);
				}

				var biosSerialNumber = GetSerialNumber(bios, baseBoard).Trim();

				WriteLog(@"registry get value HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Version Vector");
				var ieVersion = GetIEVersion();
				var psVersion = GetPSVersion();

				var arch = SystemInfo.Is64Bit ? 64 : 32;
				var srvComment = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\LanmanServer\Parameters", "srvcomment", string.Empty).AsString().Trim();

				WriteLog("get current user");
				var currentUser = new UserAndGroupTargetScanner().GetCurrentUser();

				var name = Environment.MachineName;
				WriteLog($"name: {name}");
				// The machine name is used when DetermineHostName returns null.
				var hostname = Machine.DetermineHostName(WriteLogNoArgs, Log.Current.Debug) ?? name;

				var biosVersion = bios["SMBIOSBIOSVersion"].AsString();
				var biosManufacturer = bios["Manufacturer"].AsString();

				// Additional SMBIOS metadata: https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-bios
				var biosReleaseDate = GetBiosReleaseDate();
				var smbiosVersion = JoinVersionParts(bios.GetValue("SMBIOSMajorVersion"), bios.GetValue("SMBIOSMinorVersion"));
				var embeddedControllerVersion = JoinVersionParts(bios.GetValue("EmbeddedControllerMajorVersion"), bios.GetValue("EmbeddedControllerMinorVersion"));
				var baseBoardManufacturer = baseBoard?.GetValue("Manufacturer").AsString() ?? String.Empty;
				var baseBoardProduct = baseBoard?.GetValue("Product").AsString() ?? String.Empty;
				var baseBoardVersion = baseBoard?.GetValue("Version").AsString() ?? String.Empty;

				// Firmware/security posture
				var firmwareType = GetFirmwareType();
				var secureBootState = GetSecureBootState();
				GetTpmInfo(out var tpmState, out var tpmVersion, out var tpmManufacturer);
				GetDeviceGuardStatus(out var vbsStatus, out var vbsServicesRunning);
				var deviceEncryptionStatus = GetDeviceEncryptionStatus();

				var chassis = string.Empty;
				var assetTag = string.Empty;
				WriteLog("SELECT * FROM Win32_SystemEnclosure");
				var systemEnclosure = Wmi.QueryOne("SELECT * FROM Win32_SystemEnclosure");
				if (systemEnclosure != null)
				{
					assetTag = systemEnclosure["SMBIOSAssetTag"].AsString();
					chassis = GetChassis(systemEnclosure["ChassisTypes"] as UInt16[]);
				}

				GetDeepFreezeStatus(out var dfStatus, out var dfProductCode, out var dfVersion);
				GetConnectAgentStatus(out var connectAgentRunning, out var connectAgentVersion);

				// The OS version string, which may now include the UBR part, is parsed here; a
				// value that does not parse as a Version throws and ends the scan before the
				// insert.
				var smbv1ServerEnabled = GetSMBv1ServerStatus(Version.Parse(osVersion));
				var smbv1ClientEnabled = GetSMBv1ClientStatus(Version.Parse(osVersion));

				var rebootNeeded = GetNeedsReboot(out StringBuilder sbSimpleReasonForReboot, out StringBuilder sbDetailedReasonForReboot);

				WriteLog("insert");
				// Deleting all rows before the insert keeps one Computer row per scan.
				db.Execute("delete from Computer");

				var (dotNetVersions, dotNetVersionDWord) = GetDotNetVersions();
				db.Insert("Computer",
					"Name, HostName, Manufacturer, Model, Memory, " +
					"OSName, OSVersion, OSServicePack, OSInstallDate, OSSerialNumber, SystemDrive, SerialNumber, IEVersion, OSArchitecture, " +
					"Description, CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError, BootTime, TimeZone, BiosVersion, " +
					"BiosManufacturer, DotNetVersions, DotNetVersionDWord, NeedsReboot, BiosAssetTag, Chassis, PSVersion, DFStatus, DFProductCode, " +
					"DFVersion, SMBv1Enabled, SMBv1ClientEnabled, SimpleReasonForReboot, DetailedReasonForReboot, ConnectAgentRunning, ConnectAgentVersion, WindowsDirectory, " +
					"SystemDirectory, BootDevice, SystemLocale, DataExecutionPrevention, DataExecutionPreventionPolicy, HalVersion, SystemType, BiosReleaseDate, SmbiosVersion, " +
					"EmbeddedControllerVersion, BiosMode, BaseBoardManufacturer, BaseBoardProduct, BaseBoardVersion, SecureBootState, TpmState, TpmVersion, " +
					"TpmManufacturer, VirtualizationBasedSecurity, VbsServicesRunning, DeviceEncryptionStatus",
					name, hostname, manufacturer, model, memory,
					osName, osVersion, osServicePack, installDate, serialNumber, systemDrive, biosSerialNumber, ieVersion, arch,
					srvComment, currentUser.UserName, currentUser.FirstName, currentUser.LastName, currentUser.DisplayName, currentUser.DisplayNameError, bootTime, TimeZoneInfo.Local.Id, biosVersion,
					biosManufacturer, dotNetVersions, dotNetVersionDWord, rebootNeeded, assetTag, chassis, psVersion, dfStatus, dfProductCode,
					dfVersion, smbv1ServerEnabled, smbv1ClientEnabled, sbSimpleReasonForReboot.ToString(), sbDetailedReasonForReboot.ToString(), connectAgentRunning, connectAgentVersion, windowsDirectory,
					systemDirectory, bootDevice, systemLocale, dataExecutionPrevention.ToString(), dataExecutionPreventionPolicy.ToString(), halVersion, systemType, biosReleaseDate, smbiosVersion,
					embeddedControllerVersion, firmwareType.ToString(), baseBoardManufacturer, baseBoardProduct, baseBoardVersion, secureBootState.ToString(), tpmState.ToString(), tpmVersion,
					tpmManufacturer, vbsStatus.ToString(), vbsServicesRunning, deviceEncryptionStatus.ToString());

				// These three run after the Computer row exists; the last two share this
				// connection, while ScanProcessor opens its own.
				ScanProcessor();
				ScanMsSystemInformation(db);
				ScanMdmEnrollments(db);
			}
		}

		/// <summary>
		/// Adapts WriteLog to a method with a single String parameter, which is the form passed to
		/// DetermineHostName as its log callback.
		/// </summary>
		private void WriteLogNoArgs(String message) => WriteLog(message);

		private void ScanMsSystemInformation(SqliteConnection db)// Detect more details from MS_SystemInformation. 
		{
			WriteLog("ScanMsSystemInformation");
			try
			{
				var row = Wmi.QueryOne(@"root\wmi", "select * from MS_SystemInformation");
				if (row != null)
				{
					// The update has no WHERE clause and relies on the Computer table holding only
					// the row inserted by Scan; if the WMI row is missing, those three columns
					// stay unset.
					db.Execute("update Computer set SystemFamily = @0, SystemVersion = @1, SystemSku = @2",
						row["SystemFamily"].AsString(), row["SystemVersion"].AsString(), row["SystemSku"].AsString());
				}
			}
			catch (Exception ex)
			{
				Log.Current.Debug(ex);
			}
		}

		private const String MdmEnrollmentsPath = "SOFTWARE\\Microsoft\\Enrollments";

		private void ScanMdmEnrollments(SqliteConnection db)// Fetch Intune/MDM registered enrollments and record them in the MdmEnrollments table.
		{
			WriteLog("ScanMdmEnrollments");
			try
			{
				// The 64-bit registry view is opened explicitly so that a 32-bit process reads the
				// native Enrollments key, not its redirected copy.
				using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					using (var enrollments = hklm64.OpenSubKey(MdmEnrollmentsPath))
					{
						if (enrollments == null)
						{
							WriteLog($"HKLM\\{MdmEnrollmentsPath} not found");
							return;
						}

						foreach (var subKeyName in enrollments.GetSubKeyNames())
						{
							using (var enrollment = enrollments.OpenSubKey(subKeyName))
							{
								var provider = enrollment?.GetValue("ProviderID").AsString();
								// Subkeys without a ProviderID are skipped, and enrollment can
								// only be null when this check has already skipped it.
								if (provider.IsEmpty())
								{
									continue;
								}

								var upn = enrollment.GetValue("UPN").AsString();
								var discoveryUrl = enrollment.GetValue("DiscoveryServiceFullURL").AsString();
								// An enrollment is kept only if it has a UPN or a discovery URL.
								if (upn.IsEmpty() && discoveryUrl.IsEmpty())
								{
									continue;
								}

								db.Insert("MdmEnrollments",
									"EnrollmentId, Provider, Upn, DiscoveryUrl",
									subKeyName, provider, upn, discoveryUrl);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteLog("MDM enrollments: " + ex.Message);
				Log.Current.Debug(ex);
				// On any failure the table is dropped, which removes the rows already inserted by
				// this loop and keeps no partial list.
				db.Execute("DROP TABLE IF EXISTS MdmEnrollments");
			}
		}

		// Entries of PendingFileRenameOperations that do not indicate a pending reboot.
		private Boolean IsRenameOperationExcluded(String line) =>
			line.ContainsIgnoreCase(@"system32\spool") ||
			line.ContainsIgnoreCase(@"\logishrd\") ||
			Regex.IsMatch(line, "avast! Antivirus.+upgrade.exe$", RegexOptions.IgnoreCase);
	}
}
