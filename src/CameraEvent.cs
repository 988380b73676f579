using Microsoft.Win32;
using System;
using System.Threading;

namespace HPSystemEventUtilityServiceUserHelper
{
    /// <summary>
    /// Tells whether any app uses the camera, from the per-app records Windows keeps of camera
    /// use, and reports when that changes.
    /// </summary>
    public static class CameraEvent
    {
        private const string webcamKeyName = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\webcam";

        private static Timer watchTimer;
        private static bool lastState;

        /// <summary>
        /// Raised with the new state (sender null) when the camera turns on or off.
        /// </summary>
        public static event EventHandler<bool> IsCameraStateChanged;

        /// <summary>
        /// True while an app's LastUsedTimeStop is 0: packaged apps have a subkey each, other
        /// programs one each under NonPackaged. Keys are opened anew on every read, so a change
        /// made by another process is seen.
        /// </summary>
        public static bool IsCameraOn
        {
            get
            {
                try
                {
                    return IsAnyAppUsing(webcamKeyName) || IsAnyAppUsing(webcamKeyName + "\\NonPackaged");
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(LogHelper.LogType.ERROR, $"Get {nameof(IsCameraOn)} ex:" + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Each key is opened on its own: Mono shares one handle among the keys open on a path,
        /// so closing a subkey would also close a sibling key already open on it.
        /// </summary>
        private static bool IsAnyAppUsing(string keyName)
        {
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(keyName))
            {
                foreach (string name in parent?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey app = parent.OpenSubKey(name))
                    {
                        object stop = app?.GetValue("LastUsedTimeStop");
                        if (stop != null && Convert.ToInt64(stop) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The state at start is the baseline; about once a second after that, a flip raises
        /// IsCameraStateChanged.
        /// </summary>
        public static void StartWatch()
        {
            lastState = IsCameraOn;
            // One-shot and re-armed after each check, so a slow handler never overlaps the next.
            watchTimer = new Timer(CheckState, null, 1000, Timeout.Infinite);
        }

        private static void CheckState(object state)
        {
            try
            {
                bool isCameraOn = IsCameraOn;
                if (isCameraOn != lastState)
                {
                    lastState = isCameraOn;
                    IsCameraStateChanged?.Invoke(null, isCameraOn);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogHelper.LogType.ERROR, "Camera watch ex:" + ex.Message);
            }
            watchTimer.Change(1000, Timeout.Infinite);
        }
    }
}
