namespace TimeStudioUpdater
{
    /// <summary>
    /// The record kept in installation.config, read and written with JavaScriptSerializer.
    /// </summary>
    class InstallationInfo
    {
        public string version;
        public string path;
        public string dateInstalled;
        public string dateLastUpdate;
    }
}
