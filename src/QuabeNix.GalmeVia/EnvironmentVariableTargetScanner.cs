/*
 * Copies the user name, variable name and value of each Win32_Environment row from WMI into an
 * EnvironmentVariables table, which Schema creates first.
 */
using System;
using System.Linq;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("EnvironmentVariables", "Environment Variables")]
    internal sealed class EnvironmentVariableTargetScanner : TargetScanner
    {
        public override void Scan() {
            Schema();

            using (var connection = DatabaseManager.Current.Connect()) {
                // All rows are inserted over one connection, which opens after Schema's connection
                // has closed.
                foreach (var row in Wmi.Query("select UserName, Name, VariableValue from Win32_Environment")) {
                    connection.Insert("EnvironmentVariables", "UserName, Name, Value", row["UserName"].AsString(), row["Name"].AsString(), row["VariableValue"].AsString());
                }
            }
        }

        private static void Schema() {
            using (var connection = DatabaseManager.Current.Connect()) {
                connection.Schema.CreateTable("EnvironmentVariables", null, "UserName", "Name", "Value");
            }
        }
    }
}
