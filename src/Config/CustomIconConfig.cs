namespace AutoMapPins.Config
{
    internal sealed class CustomIconConfig
    {
        /// <summary>
        /// A PNG file, relative to the BepInEx config folder.
        /// </summary>
        public string Path { get; set; }
    }
}
