/*
 * Whether a DateTime parameter carries only the date or the date and time.
 */
namespace SBO.DataAccess
{
  public enum DateTimeParameterOptions
  {
    DateOnly = 1,
    DateAndTime
  }
}
