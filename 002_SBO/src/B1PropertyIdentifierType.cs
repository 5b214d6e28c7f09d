namespace SBO
{
  /// <summary>
  /// How a property maps to its B1 source.
  /// </summary>
  public enum B1PropertyIdentifierType
  {
    /// <summary>
    /// This is the default method from most tables, such as OCRD
    /// </summary>
    Field,
    /// <summary>
    /// Refers to the datacolumns in UDO, such as U_MyField
    /// </summary>
    DataColumn,
    /// <summary>
    /// Refers to a temporary collection in DI
    /// </summary>
    SubTable
  }
}
