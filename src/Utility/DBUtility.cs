namespace recapweb.Utility
{
    /// <summary>
    /// Imported with using static by the DataBase models; it has no members.
    /// </summary>
    public static class DBUtility
    {
    }
}
