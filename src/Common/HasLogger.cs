/*
 * Gives subclasses the plug-in's shared logger as Log.
 */
using BepInEx.Logging;

namespace AutoMapPins.Common
{
    internal abstract class HasLogger
    {
        protected static ManualLogSource Log => AutoMapPinsPlugin.Log;
    }
}
