namespace QuabeNix.GalmeVia
{
    /// <summary>The hives a RegistryScanners row may name.</summary>
    public enum RegistryScannerHive
    {
        HKEY_LOCAL_MACHINE,
        HKEY_CLASSES_ROOT,
        HKEY_USERS
    }
}
