namespace BmcKit
{
    // The result of a check for a newer release.
    public sealed class UpdateInfo
    {
        public bool Newer;
        /// <summary>
        /// Strings start empty rather than null, so callers can test Length.
        /// </summary>
        public string Latest = "";      // the latest version found
        public string Page = "";        // where the download is
        public string Notes = "";
        public string Problem = "";     // why the check failed, in plain words
        public UpdateInfo() { }
    }
}
