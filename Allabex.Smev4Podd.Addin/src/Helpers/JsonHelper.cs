namespace Allabex.Smev4Podd.Addin.Helpers
{
    /// <summary>
    /// JSON helpers imported by RestSqlAdapter; it calls none of them.
    /// </summary>
    public static class JsonHelper
    {
    }
}
