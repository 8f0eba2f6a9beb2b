namespace NORSAVEX.Properties
{
    /// <summary>The tool's settings.</summary>
    internal sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>The product name written in every log line.</summary>
        public string ProudctName => "NORSAVEX";
    }
}
