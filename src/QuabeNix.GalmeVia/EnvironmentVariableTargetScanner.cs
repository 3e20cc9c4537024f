using System;
using System.Linq;
using QuabeNix.Data.SQLite;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("EnvironmentVariables", "Environment Variables")]
    internal sealed class EnvironmentVariableTargetScanner : TargetScanner
    {
        public override void Scan() {
            Schema();

            var connection = (SqliteConnection)DatabaseManager.Current.Connect();
            using (connection) {
                foreach (var row in Wmi.Query("select UserName, Name, VariableValue from Win32_Environment")) {
                    connection.Insert("EnvironmentVariables", "UserName, Name, Value", row["UserName"].AsString(), row["Name"].AsString(), row["VariableValue"].AsString());
                }
            }
        }

        private static void Schema() {
            var connection = (SqliteConnection)DatabaseManager.Current.Connect();
            using (connection) {
                connection.Schema.CreateTable("EnvironmentVariables", null, "UserName", "Name", "Value");
            }
        }
    }
}
