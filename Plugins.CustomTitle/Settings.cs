namespace Plugins.CustomTitle
{
    public static class Settings
    {
        /// <summary>The host setting (bool) that turns on the look-up of full paths in jump lists.</summary>
        public const string PluginEnabled = "Plugins.CustomTitle.Enabled";
    }
}
