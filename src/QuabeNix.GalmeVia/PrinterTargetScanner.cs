/*
 * Records each WMI Win32_Printer entry into a Printers table. Local and shared flags are taken
 * from the Attributes bitmask, and a driver version is read from the registry. Scan creates the
 * table before inserting. A WMI generic failure or not-found exception ends the scan quietly, and
 * rows already inserted stay in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Win32;

namespace QuabeNix.GalmeVia
{
	[TargetScanner("Printers", "Printers")]
	internal sealed class PrinterTargetScanner : TargetScanner
	{
		/// <summary>
		/// Looks under every print environment subkey for Drivers\Version-3\&lt;driverName&gt; and
		/// returns the first non-empty DriverVersion. It returns an empty string when the root key
		/// is missing or no environment yields a value.
		/// </summary>
		private static string GetDriverVersion(string driverName)
		{
			string driverRoot = @"SYSTEM\CurrentControlSet\Control\Print\Environments";
			using (var driverRootKey = Registry.LocalMachine.OpenSubKey(driverRoot))
			{
				if (driverRootKey != null)
				{
					foreach (var environment in driverRootKey.GetSubKeyNames())
					{
						string driverPath = "{0}\\Drivers\\Version-3\\{1}".FormatWith(environment, driverName);
						using (var driverKey = driverRootKey.OpenSubKey(driverPath))
						{
							if (driverKey != null)
							{
								var driverVersionObject = driverKey.GetValue("DriverVersion", null);
								var retValue = driverVersionObject.AsString();
								// A binary DriverVersion is read as consecutive 16-bit numbers in
								// the machine's byte order and joined with dots. For example,
								// eight bytes give four numbers such as 3.0.1.5.
								if (driverVersionObject is byte[])
								{
									var bytes = (byte[]) driverVersionObject;
									var shorts = new List<UInt16>();
									for (var i = 0; i < bytes.Length; i += 2)
									{
										shorts.Add(BitConverter.ToUInt16(bytes, i));
									}

									retValue = shorts.Select(sh => sh.AsString()).JoinWith(".");
								}
								if (retValue.IsNotEmpty())
								{
									return retValue;
								}
							}
						}
					}
				}
			}
			return "";
		}

		public override void Scan()
		{
			Schema();
			ScanPrinters();
		}

		private static void ScanPrinters()
		{
			// Only WmiGenericFailureException and WmiNotFoundException are swallowed; any other
			// exception still propagates.
			try
			{
				using (var db = DatabaseManager.Current.Connect())
				{
					foreach (DataRow row in Wmi.Query("select * from Win32_Printer"))
					{
						var attributes = row["Attributes"].Reflect().AsInt();
						// Each flag is true only when its bit is set in the Attributes value.
						var isLocal = (attributes & PrinterAttributes.Local) == PrinterAttributes.Local;
						var isShared = (attributes & PrinterAttributes.Shared) == PrinterAttributes.Shared;
						var deviceId = row["DeviceId"].AsString();
						var driverVersion = GetDriverVersion(row["DriverName"].AsString());
						// An all-zero version is stored the same way as a version that could not
						// be found.
						if (driverVersion == "0.0.0.0")
						{
							driverVersion = "";
						}

						db.Insert("Printers", "DeviceId, Name, Comment, IsLocal, Location, PortName, DriverName, Description, IsShared, ShareName, DriverVersion",
							deviceId,
							row["Name"].AsString(),
							row.Table.Columns.Contains("Comment") ? row["Comment"].AsString() : string.Empty,
							isLocal,
							row["Location"].AsString(),
							row["PortName"].AsString(),
							row["DriverName"].AsString(),
							row["Description"].AsString(),
							isShared,
							row["ShareName"].AsString(),
							driverVersion);
					}
				}
			}
			catch (WmiGenericFailureException)
			{
			}
			catch (WmiNotFoundException)
			{
			}
		}

		private static void Schema()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				db.Schema.CreateTable("Printers", null, "DeviceId", "Name", "Comment", "IsLocal", "Location", "PortName", "DriverName", "Description", "IsShared", "ShareName", "DriverVersion");
			}
		}
	}
}
