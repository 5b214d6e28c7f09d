namespace SBO
{
  /// <summary>
  /// Controls whether query text is converted before it is executed.
  /// </summary>
  public enum QueryParsingOptions
  {
    /// <summary>
    /// Default behaviour. Parameters will be replaced with an apostrophe in front of every '
    /// change within a string
    /// </summary>
    Default,
    /// <summary>
    /// Assume that the query is already correctly formatted. Useful when exectuting direct sql queries.
    /// </summary>
    NoConversion,
  }
}
