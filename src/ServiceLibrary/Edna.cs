using System;
using System.Runtime.InteropServices;
using HPSystemEventUtilityServiceUserHelper.Utility;

namespace ServiceLibrary
{
    /// <summary>
    /// Changes the primary display's mode through user32; a null device name is the primary
    /// display, the one EdnaHandler treats as internal.
    /// </summary>
    public static class Edna
    {
        /// <summary>
        /// Width x height is the mode at orientation 0; while the display stands at 90 or 270
        /// degrees it is applied swapped. Returns ChangeDisplaySettingsEx's code, 0 on success.
        /// </summary>
        public static int SetResolution2(int width, int height)
        {
            var settings = GetCurrentSettings();
            bool turned = IsPortrait(settings.DisplayOrientation);
            settings.PelsWidth = turned ? height : width;
            settings.PelsHeight = turned ? width : height;
            settings.Fields = DisplayHelper.DM_PELSWIDTH | DisplayHelper.DM_PELSHEIGHT;
            return Apply(ref settings);
        }

        /// <summary>
        /// Turns the display to orientation 0..3, swapping width and height when it turns between
        /// portrait and landscape.
        /// </summary>
        public static void ChangeDisplayOrientation(int orientation)
        {
            var settings = GetCurrentSettings();
            var target = (DisplayHelper.DisplayOrientation)orientation;
            if (IsPortrait(settings.DisplayOrientation) != IsPortrait(target))
            {
                int width = settings.PelsWidth;
                settings.PelsWidth = settings.PelsHeight;
                settings.PelsHeight = width;
            }
            settings.DisplayOrientation = target;
            settings.Fields = DisplayHelper.DM_PELSWIDTH | DisplayHelper.DM_PELSHEIGHT | DisplayHelper.DM_DISPLAYORIENTATION;
            Apply(ref settings);
        }

        /// <summary>
        /// Nonzero turns auto-rotation on, 0 turns it off.
        /// </summary>
        public static void SetAutoRotationState(int state)
        {
            SetAutoRotation(state != 0);
        }

        static bool IsPortrait(DisplayHelper.DisplayOrientation orientation)
        {
            return orientation == DisplayHelper.DisplayOrientation.Angle90 || orientation == DisplayHelper.DisplayOrientation.Angle270;
        }

        static DisplayHelper.DM_DOTNET GetCurrentSettings()
        {
            var settings = new DisplayHelper.DM_DOTNET() { Size = (short)Marshal.SizeOf(typeof(DisplayHelper.DM_DOTNET)) };
            DisplayHelper.EnumDisplaySettings(null, DisplayHelper.ENUM_CURRENT_SETTINGS, ref settings);
            return settings;
        }

        static int Apply(ref DisplayHelper.DM_DOTNET settings)
        {
            return DisplayHelper.ChangeDisplaySettingsEx(null, ref settings, IntPtr.Zero, DisplayHelper.CDS_UPDATEREGISTRY, IntPtr.Zero);
        }

        // user32 exports SetAutoRotation only by ordinal.
        [DllImport("user32.dll", EntryPoint = "#2507")]
        static extern bool SetAutoRotation(bool enable);
    }
}
