/*
 * Records network adapters reported by WMI into a NetworkAdapters table, plus their IP addresses
 * into NetworkAdapterIPAddresses. Scan first runs the hardware device scanner, then creates both
 * tables, then walks the adapters. An adapter is kept only when its PNPDeviceID matches an
 * InstanceId in HardwareDevices. For each kept adapter, ScanIPAddresses queries the adapter
 * configuration with the same MAC address. Each step opens and disposes its own database
 * connection.
 */
using System;
using System.Data;
using System.Linq;

namespace QuabeNix.GalmeVia
{
	[TargetScanner("NetworkAdapters", "Network Adapters")]
	internal sealed class NetworkAdapterTargetScanner : TargetScanner
	{
		public override void Scan()
		{
			// HardwareDevices must be filled before ScanAdapters looks adapters up in it; without
			// this call every adapter would be skipped at the lookup.
			new HardwareDevicesTargetScanner().Scan();

			Schema();
			ScanAdapters();
		}

		private static void ScanAdapters()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				foreach (DataRow row in Wmi.Query("select * from Win32_NetworkAdapter"))
				{
					var hd = db.QueryOne("select * from HardwareDevices where InstanceId = @0", row["PNPDeviceID"]);
					// An adapter with no matching hardware device row gets neither an adapter row
					// nor IP address rows.
					if(hd == null) continue;

					var deviceId = row["DeviceId"].AsString();

					// The optional columns are read only when the WMI result contains them,
					// falling back to an empty string or 0. Speed is divided by 1,000,000 using
					// integer division, so 100000000 gives 100 and 1500000 gives 1.
					db.Insert("NetworkAdapters", "DeviceId, Name, AdapterType, MacAddress, Manufacturer, NetConnectionId, NetConnectionStatus, ConnectionSpeed",
						deviceId,
						row["Name"].AsString(),
						row["AdapterType"].AsString(),
						row["MacAddress"].AsString(),
						row["Manufacturer"].AsString(),
						row.Table.Columns.Contains("NetConnectionId") ? row["NetConnectionId"].AsString() : string.Empty,
						row.Table.Columns.Contains("NetConnectionStatus") ? row["NetConnectionStatus"].AsString() : string.Empty,
						((row.Table.Columns.Contains("Speed") ? row["Speed"].Reflect().AsLong() : 0) / 1000000)); //connectionSpeed in megabits
					
					ScanIPAddresses(deviceId, row["MacAddress"].AsString());
				}
			}
		}

		private static void ScanIPAddresses(string deviceId, string macAddress)
		{
			// Backslashes and single quotes are escaped so the MAC can sit inside the quoted WQL
			// literal, and a null MAC becomes an empty string. For example, a'b becomes a\'b.
			var escapedMacAddress = (macAddress ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

			using (var db = DatabaseManager.Current.Connect())
			{
				foreach (
					DataRow row in
						Wmi.Query(
							"select IPAddress, IPSubnet from Win32_NetworkAdapterConfiguration where IPEnabled = true and MacAddress = '{0}'"
								.FormatWith(escapedMacAddress)))
				{
					// Configurations whose IPAddress or IPSubnet is not a string array, for
					// example null, are skipped.
					if (!(row["IPAddress"] is string[] && row["IPSubnet"] is string[])) continue;

					var ipAddresses = (string[]) row["IPAddress"];
					var ipSubnets = (string[]) row["IPSubnet"];

					// Addresses and subnets are paired by index and any extras are dropped, so two
					// addresses with one subnet insert a single row.
					var count = Math.Min(ipAddresses.Length, ipSubnets.Length);
					for (var i = 0; i < count; i++)
					{
						db.Insert("NetworkAdapterIPAddresses", "DeviceId, Address, Subnet", deviceId, ipAddresses[i],
							ipSubnets[i]);
					}
				}
			}
		}

		private static void Schema()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				db.Schema.CreateTable("NetworkAdapters", null, "DeviceId", "Name", "AdapterType", "MacAddress", "Manufacturer", "NetConnectionId", "NetConnectionStatus", "ConnectionSpeed");
				db.Schema.CreateTable("NetworkAdapterIPAddresses", null, "DeviceId", "Address", "Subnet");
			}
		}
	}
}
