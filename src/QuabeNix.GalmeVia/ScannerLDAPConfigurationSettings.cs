/*
 * Builds LDAP connection settings from name/value rows in the Settings table. Read returns null
 * and sets error when the mode does not parse as LDAPMode or a port is invalid; otherwise it sets
 * error to null and returns the settings.
 */
using QuabeNix.ActiveDirectory;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;


namespace QuabeNix.GalmeVia
{
    internal sealed class ScannerLDAPConfigurationSettings : IReadOnlyLDAPConfigurationSettings
    {
        /// <summary>
        /// The constructor is private, so Read is the only way to obtain an instance.
        /// </summary>
        ScannerLDAPConfigurationSettings(LDAPMode mode, bool useCustomPort, int customPort, int defaultPortLDAP, int defaultPortLDAPS)
        {
            Mode = mode;
            UseCustomPort = useCustomPort;
            CustomPort = customPort;
            DefaultPortLDAP = defaultPortLDAP;
            DefaultPortLDAPS = defaultPortLDAPS;
        }

        public LDAPMode Mode { get; }
        public int DefaultPortLDAPS { get; }
        public bool UseCustomPort { get; }
        public int CustomPort { get; }
        public int DefaultPortLDAP { get; }

        [CanBeNull]
        public static ScannerLDAPConfigurationSettings Read([NotNull] ISqliteConnection db, out string error)
        {
            var mode = db.QueryString("select Value from Settings where Name=@0", "Mode")
                .AsEnum<LDAPMode>();
            if (mode == null)
            {
                error = "Failed to read LDAP mode from database.";
                return null;
            }
            var useCustomPort = db.QueryBoolean("select Value from Settings where Name=@0", "UseCustomPort");
            var customPort = db.QueryInt("select Value from Settings where Name=@0", "CustomPort");
            var defaultPortLDAP = db.QueryInt("select Value from Settings where Name=@0", "DefaultPortLDAP");
            var defaultPortLDAPS = db.QueryInt("select Value from Settings where Name=@0", "DefaultPortLDAPS");
            // Every port must be positive, even when UseCustomPort is false; for example, a
            // CustomPort of 0 rejects the whole configuration.
            if (customPort <= 0 || defaultPortLDAP <= 0 || defaultPortLDAPS <= 0)
            {
                error = "Failed to read LDAP port settings from database.";
                return null;
            }
            error = null;
            return new ScannerLDAPConfigurationSettings(mode.Value, useCustomPort, customPort, defaultPortLDAP, defaultPortLDAPS);
        }
    }
}
