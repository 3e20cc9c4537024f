namespace QuabeNix.ActiveDirectory
{
    /// <summary>How the directory is reached (Settings "Mode"): plain LDAP, or LDAP over SSL.</summary>
    public enum LDAPMode
    {
        LDAP,
        LDAPS
    }

    public static class LDAPModeExtensions
    {
        /// <summary>
        /// Whether connections that the LDAP settings don't control may be made, such as the WMI directory provider
        /// (root\directory\LDAP), which binds by plain LDAP to a server and port of its own choosing. Only LDAP mode
        /// allows them: LDAPS asks for encrypted connections on its port, which that provider can't promise.
        /// </summary>
        public static bool AllowsUncontrolledConnections(this LDAPMode mode) => mode == LDAPMode.LDAP;
    }
}
