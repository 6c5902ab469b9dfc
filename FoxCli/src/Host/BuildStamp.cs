namespace FoxCli.Host
{
    // Sello de versión de este DLL.
    public static class BuildStamp
    {
        /// <summary>
        /// A fixed constant, so it changes only when this source is edited.
        /// </summary>
        public const string BuildDate = "2026-10-02";
    }
}
