/// \internal This class is for internal use.
internal static class RevisionClass
{
    /// <summary>
    /// These strings must agree with FullVersion; each part is kept separately so it can be put
    /// into version attributes.
    /// </summary>
    public const string Major = "2";
    public const string Minor = "0";
    public const string Build = "1";
    public const string Revision = "71";
    public const string MainVersion = "2.0";
    public const string FullVersion = "2.0.1.71";
}
