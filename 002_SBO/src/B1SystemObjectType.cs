/*
 * Numbers system object kinds; a business partner is 2.
 */
namespace SBO
{
  public enum B1SystemObjectType
  {
    BusinessPartner = 2
  }
}
