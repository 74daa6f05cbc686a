/*
 * Fixed identity strings and key prefixes shared across the program.
 */
namespace ZalraRia.Delve
{
    public static class DelveCore
    {
        public const string PluginGuid = "com.cyribex.delve";
        public const string ProductName = "Delve";
        public const string ProductVersion = "0.1.14";
        public const string Family = "Runestone";
        public const string TokenNamespace = "delve";
        public const string TokenPrefix = "cyribex_delve_";
        public const string ZdoPrefix = "delve.";
        /// <summary>
        /// Composed from ZdoPrefix, so it reads delve.instance and follows any change to that
        /// prefix.
        /// </summary>
        public const string InstanceKey = ZdoPrefix + "instance";
        public const string SupportedGameVersion = "1.0.17";
    }
}
