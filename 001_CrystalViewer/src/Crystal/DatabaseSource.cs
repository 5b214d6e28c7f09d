namespace Elderix.Crystal.Model
{
    /// <summary>
    /// The kind of database that a report and the keyword translations read from.
    /// </summary>
    public enum DatabaseSource
    {
        Sql,
        Hana
    }
}
