namespace SBO
{
    /// <summary>
    /// Marks a class whose instances the data layer fills from, and writes to, database rows
    /// through its B1ClassIdentifier and B1PropertyIdentifier attributes.
    /// </summary>
    public interface IB1Object
    {
    }
}
