namespace QuabeNix.Data
{
    /// <summary>Describes a database file that a <see cref="DatabaseManager"/> connects to.</summary>
    public interface IDatabaseSchema
    {
        string FileName { get; }
    }

    public enum DatabaseEncryptionMethod
    {
        NotEncrypted
    }
}
