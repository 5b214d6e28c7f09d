/*
 * Lists the three kinds of class identifier: table, data or Udo.
 */
namespace SBO
{
  public enum B1ClassIdentifierType
  {
    Table,
    Data,
    Udo
  }
}
