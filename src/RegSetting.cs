/*
 * Stores the last requested width and height as string values under a per-user registry key. This
 * lets a one-shot resolution run and the long-running watcher, which are separate processes, share
 * them. Getters fall back to EdnaMaxWidth and EdnaMaxHeight when a value is missing or cannot be
 * read. Setters log any error and let it go.
 */
using Microsoft.Win32;
using System;

namespace HPSystemEventUtilityServiceUserHelper
{
    public static class RegSetting
    {
        private const string regKeyName = "HKEY_CURRENT_USER\\Software\\IXVEVO\\IXVEVO System Event Utility\\Service User Helper";

        /// <summary>
        /// Because the defaults equal the full size, a height that was never stored reads as full
        /// height, which the display-change handler treats as nothing to restore.
        /// </summary>
        static readonly int EdnaLastWidth_Default = EdnaHandler.EdnaMaxWidth;
        static readonly int EdnaLastHeight_Default = EdnaHandler.EdnaMaxHeight;

        public static int EdnaLastWidth
        {
            get
            {
                try
                {
                    // Registry.GetValue returns null when the value or the key is absent, and that
                    // leads to the default.
                    object val = Registry.GetValue(regKeyName, nameof(EdnaLastWidth), null);
                    if (val == null)
                    {
                        val = EdnaLastWidth_Default;
                    }
                    // Stored strings such as "1080" are parsed back here. Non-numeric text throws,
                    // and the catch turns that into the default.
                    return Convert.ToInt32(val);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogHelper.LogType.ERROR, $"Get {nameof(EdnaLastWidth)} ex:" + ex.Message);
                    return EdnaLastWidth_Default;
                }
            }
            set
            {
                try
                {
                    // The value is written as a string, so 1920 is stored as "1920";
                    // Registry.SetValue creates the key if it does not exist.
                    Registry.SetValue(regKeyName, nameof(EdnaLastWidth), Convert.ToString(value), RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogHelper.LogType.ERROR, $"Set {nameof(EdnaLastWidth)} ex:" + ex.Message);
                }
            }
        }
        public static int EdnaLastHeight
        {
            get
            {
                try
                {
                    object val = Registry.GetValue(regKeyName, nameof(EdnaLastHeight), null);
                    if (val == null)
                    {
                        val = EdnaLastHeight_Default;
                    }
                    return Convert.ToInt32(val);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogHelper.LogType.ERROR, $"Get {nameof(EdnaLastHeight)} ex:" + ex.Message);
                    return EdnaLastHeight_Default;
                }
            }
            set
            {
                try
                {
                    // Written the same way as the width, as a string value that the getter parses
                    // back.
                    Registry.SetValue(regKeyName, nameof(EdnaLastHeight), Convert.ToString(value), RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogHelper.LogType.ERROR, $"Set {nameof(EdnaLastHeight)} ex:" + ex.Message);
                }
            }
        }
    }
}
