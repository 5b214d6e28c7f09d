/*
 * Known database server versions; Unknown is zero, other codes are fixed.
 */
namespace SBO.DataAccess
{
  public enum DatabaseVersion
  {
    Unknown,
    MsSql2005 = 4,
    MsSql2008 = 6,
    MsSql2012 = 7,
    MsSql2014 = 8,
    MsSql2016 = 10,
    MsSql2017 = 11,
    MsSql2019 = 15,
    Hana = 9,
  }
}
