namespace SBO
{
    /// <summary>
    /// Marks a class that stands for an ERP system object, described by its
    /// B1SystemObjectTypeAttribute.
    /// </summary>
    public interface IB1SystemObject
    {
    }
}
