namespace QuabeNix.ActiveDirectory
{
    /// <summary>How the directory is reached: the mode, and the port of each mode or a custom one.</summary>
    public interface IReadOnlyLDAPConfigurationSettings
    {
        LDAPMode Mode { get; }
        bool UseCustomPort { get; }
        int CustomPort { get; }
        int DefaultPortLDAP { get; }
        int DefaultPortLDAPS { get; }
    }
}
