namespace AutoMapPins.Common
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Turns an instance name into its prefab name, for example "Raspberry(Clone)" into "Raspberry".
        /// </summary>
        internal static string ParseInternalName(this string name) => name.Replace("(Clone)", "").Trim();
    }
}
