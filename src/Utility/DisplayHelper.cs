/*
 * Declares the user32 display calls, their flag values and the DEVMODE layout they marshal.
 * Callers read the current mode, edit some of its members, mark those members in Fields and then
 * apply the mode.
 */
using System;
using System.Runtime.InteropServices;

namespace HPSystemEventUtilityServiceUserHelper.Utility
{
    /// <summary>
    /// user32's display-settings calls and the DEVMODE structure they take.
    /// </summary>
    public static class DisplayHelper
    {
        /// <summary>
        /// Passed as the mode number, it makes EnumDisplaySettings fill in the mode now in use, not
        /// one from the driver's list of modes.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Makes ChangeDisplaySettingsEx apply the mode and also store it for the current user.
        /// </summary>
        public const int CDS_UPDATEREGISTRY = 0x00000001;
        /// <summary>
        /// These are bits for Fields: ChangeDisplaySettingsEx reads only the members whose bit is
        /// set, so any other member a caller edits is ignored.
        /// </summary>
        public const int DM_DISPLAYORIENTATION = 0x00000080;
        public const int DM_PELSWIDTH = 0x00080000;
        public const int DM_PELSHEIGHT = 0x00100000;

        /// <summary>
        /// Windows' DMDO_ values: the display's turn, clockwise.
        /// </summary>
        public enum DisplayOrientation
        {
            Landscape = 0,
            Angle90 = 1,
            Angle180 = 2,
            Angle270 = 3
        }

        /// <summary>
        /// Windows' DEVMODE in its ANSI form (156 bytes), with the display members of its unions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DM_DOTNET
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            /// <summary>
            /// Must hold the structure's size before EnumDisplaySettings is called; Edna fills it
            /// in from Marshal.SizeOf.
            /// </summary>
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            /// <summary>
            /// An enum with an int base, so it marshals as the four-byte DWORD that DEVMODE has in
            /// this place.
            /// </summary>
            public DisplayOrientation DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int ICMMethod;
            public int ICMIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }

        /// <summary>
        /// No CharSet is given, so the ANSI entry point is bound, which matches the ANSI layout of
        /// DM_DOTNET.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DM_DOTNET devMode);

        [DllImport("user32.dll")]
        public static extern int ChangeDisplaySettingsEx(string deviceName, ref DM_DOTNET devMode, IntPtr hwnd, int flags, IntPtr param);
    }
}
