/*
 * Keeps a camera's rotation in step with the orientation of the first screen and puts back a
 * remembered resolution, or sets that resolution once, depending on how Program starts it.
 * StartEdnaLongRun claims a named mutex and subscribes to display-settings and camera-state
 * changes. It also applies a rotation at once if the camera is already on. SetResolution stores
 * the requested size through RegSetting, and the display-change handler later reads that size back
 * to restore it. Rotation goes through the nested IntelCameraControl, which sends a serialized
 * header to the video device through a newly initialized MediaCapture.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Storage.Streams;

namespace HPSystemEventUtilityServiceUserHelper
{
    public static class EdnaHandler
    {
        /// <summary>
        /// LogHelper builds its numbered file names from this path by inserting "_n" before ".log".
        /// </summary>
        public const string LogPath = @"C:\system.sav\logs\HPSEU_Service.log";

        /// <summary>
        /// These are the first command-line argument values; Program.Main matches them
        /// case-insensitively to choose a mode.
        /// </summary>
        public const string ArgEdnaLongRun = "EdnaLongRun";
        public const string ArgEdnaResolution = "EdnaResolution";

        /// <summary>
        /// Width is always set to EdnaMaxWidth. A height equal to EdnaMaxHeight is treated as full
        /// size: it turns auto-rotation on, and the display-change handler then restores nothing.
        /// </summary>
        public const int EdnaMaxWidth = 1920;
        public const int EdnaMaxHeight = 2560;

        // Held for the life of the process, so no garbage collection finalizes and frees it.
        static System.Threading.Mutex longRunMutex;

        /// <summary>
        /// The method returns once events are wired, so the caller must keep the process alive;
        /// Program does this by sleeping forever.
        /// </summary>
        internal static void StartEdnaLongRun()
        {
            // only one instance !
            longRunMutex = new System.Threading.Mutex(true, ArgEdnaLongRun, out bool createdNew);
            // The mutex is kept in a static field and never released or disposed, so its name
            // stays claimed until this process ends; that is what keeps later launches out.
            if (!createdNew)
            {
                LogHelper.WriteLog(LogHelper.LogType.INFO, "Cancel EdnaLongRun, duplicated");
                Environment.Exit(0);
                return;
            }

            // Removing the handler before adding it keeps it subscribed only once if this method
            // runs again in the same process.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged; // avoid duplication subscription
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // This syncs a camera that is already on at startup, before any state-change event
            // arrives.
            if (CameraEvent.IsCameraOn)
            {
                UpdateCameraRotationByDisplayRotation();
            }

            // Subscribing before StartWatch puts the handler in place before watching begins.
            CameraEvent.IsCameraStateChanged += CameraEvent_IsCameraStateChanged;
            CameraEvent.StartWatch();
        }

        /// <summary>
        /// Static fields hold the current MediaCapture and the last header and bytes sent, and
        /// every call shares them. Only SetCameraRotation(int) is reached from outside this class.
        /// </summary>
        static class IntelCameraControl
        {
            private const string PROPERTYSETID_CAMERA_ROTATITON_CONTROL = "{729B4ACC-22F9-4653-9E86-2F47E56E134A}";
            /// <summary>
            /// Format "B" gives the GUID wrapped in braces, which is the string form passed as the
            /// property id to SetDeviceProperty.
            /// </summary>
            static readonly string propertyIdStr = Guid.Parse(PROPERTYSETID_CAMERA_ROTATITON_CONTROL).ToString("B");
            static MediaCapture mediaCapture;
            static KSCAMERA_EXTENDPROP_HEADER rotationHeader;
            static byte[] rotationPropertyValue;

            /// <summary>
            /// Disposes the previous MediaCapture, builds a fresh one on every call and blocks
            /// until it is initialized; running on the thread pool avoids waiting on the calling
            /// thread's synchronization context.
            /// </summary>
            private static void GetMediaCapture()
            {
                mediaCapture?.Dispose();
                mediaCapture = new MediaCapture();
                Task.Run(async () =>
                {
                    // Init MediaCapture instance
                    await mediaCapture.InitializeAsync();
                }).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Reinitializes capture, puts the rotation value into the header's Flags, serializes
            /// the header and sends it as the device property value.
            /// </summary>
            private static void SetCameraRotation(KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON rotation)
            {
                GetMediaCapture();

                rotationHeader = new KSCAMERA_EXTENDPROP_HEADER()
                {
                    // KSCAMERA_EXTENDEDPROP_HEADER
                    Version = 1,
                    PinID = UInt32.MaxValue,
                    Size = Convert.ToUInt32(Marshal.SizeOf<KSCAMERA_EXTENDPROP_HEADER>()),
                    Result = 0,
                    Flags = (ulong)rotation,
                    Capability = 0
                };

                rotationPropertyValue = rotationHeader.ToBytes();

                mediaCapture.VideoDeviceController.SetDeviceProperty(propertyIdStr, rotationPropertyValue);
            }

            /// <summary>
            /// Values 0 to 3 are forwarded; any other value is logged and ignored without an error.
            /// </summary>
            public static void SetCameraRotation(int rotation)
            {
                LogHelper.WriteLog(LogHelper.LogType.INFO, $"SetCameraRotation to {rotation}");
                if (rotation >= 0 && rotation <= 3)
                {
                    SetCameraRotation((KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON)rotation);
                }
            }

            /// <summary>
            /// The int overload casts straight to this enum, so the members must keep this 0 to 3
            /// order.
            /// </summary>
            private enum KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON
            {
                //0, Identity camera rotation.Normal
                KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON_IDENTITY,

                //1, Normal rotation by 90 degrees
                KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON_90,

                //2, normal rotation by 180 degrees
                KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON_180,

                //3, normal rotation by 270 degrees
                KSCAMERA_EXTENDEDPROP_CAMERA_ROTATITON_270
            }

            //instead of passing back to SDK to get info from driver, define own struct.
            [StructLayout(LayoutKind.Sequential, Pack = 8)]
            struct KSCAMERA_EXTENDPROP_HEADER {
                /// <summary>
                /// Byte offsets in the marshaled header are: Version 0, PinID 4, Size 8, Result 12,
                /// Flags 16, Capability 24.
                /// </summary>
                public uint Version;
                public uint PinID;
                public uint Size;
                public uint Result;
                public ulong Flags;
                public ulong Capability;
                public byte[] ToBytes()
                {
                    // Marshals the struct into unmanaged memory to get its exact byte layout, then
                    // frees the block.
                    int size = Marshal.SizeOf(this);
                    IntPtr ptr = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(this, ptr, true);
                    byte[] bytes = new byte[size];
                    Marshal.Copy(ptr, bytes, 0, size);
                    Marshal.FreeHGlobal(ptr);
                    return bytes;
                }
            };

            private struct KsProperty {
                public Guid Set;
                public uint Id;
                public uint Flags;

                /// <summary>
                /// Pins a copy of the struct and copies out its raw bytes; a Guid plus two uints
                /// makes a 24-byte array.
                /// </summary>
                public byte[] ToBytes()
                {
                    byte[] byteContainer = new byte[Marshal.SizeOf(typeof(KsProperty))];

                    GCHandle handle = GCHandle.Alloc(this, GCHandleType.Pinned);
                    try
                    {
                        Marshal.Copy(handle.AddrOfPinnedObject(), byteContainer, 0,
                            byteContainer.Length);
                        return byteContainer;
                    }
                    finally
                    {
                        handle.Free();
                    }
                }
            };

            /// <summary>
            /// Lays a KsProperty and then a KsCamera_Rotation_Header out in sequence.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 8)]
            private struct KsCamera_Rotation_Porperty
            {
                public KsProperty ksProperty;
                public KsCamera_Rotation_Header Rotation_Header;
            };

            private struct KsCamera_Rotation_Header {
                public int Rotation;

                /// <summary>
                /// Marshals the single int field, so the array holds 4 bytes.
                /// </summary>
                public byte[] ToBytes()
                {
                    int size = Marshal.SizeOf<KsCamera_Rotation_Header>(this);
                    var pIn = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(this, pIn, true);
                    byte[] byteContainer = new byte[size];
                    Marshal.Copy(pIn, byteContainer, 0, size);
                    return byteContainer;
                }
            };
        }

        /// <summary>
        /// The requested size is saved before the current mode is compared, so even when nothing
        /// changes now, the watcher later restores this size. For example, height 1080 saves
        /// 1920x1080; if the screen already shows that, the method returns early.
        /// </summary>
        internal static void SetResolution(int height)
        {
            RegSetting.EdnaLastWidth = EdnaMaxWidth;
            RegSetting.EdnaLastHeight = height;

            var displayDevice = GetInternalDisplaySettings();
            if (displayDevice.PelsWidth == RegSetting.EdnaLastWidth &&
                displayDevice.PelsHeight == RegSetting.EdnaLastHeight)
            {
                LogHelper.WriteLog(LogHelper.LogType.INFO, "EdnaResolution.Set nothing, same resolution");
                return;
            }

            int rc = -1;

            // Makes up to 300 attempts, 50 ms apart (about 15 s of sleeping), stopping at the
            // first call that returns 0.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                // For any height other than full, auto-rotation is turned off and orientation is
                // reset to 0 before each attempt.
                if (height != EdnaMaxHeight)
                {
                    // disable AutoRotationState and rotate back to 0
                    ServiceLibrary.Edna.SetAutoRotationState(0);
                    ServiceLibrary.Edna.ChangeDisplayOrientation(0);
                }

                rc = ServiceLibrary.Edna.SetResolution2(EdnaMaxWidth, height);

                // For full height, auto-rotation is turned back on after every attempt, including
                // failed ones.
                if (height == EdnaMaxHeight)
                {
                    // turn on the AutoRotationState directly
                    ServiceLibrary.Edna.SetAutoRotationState(1);
                }

                if (rc == 0)
                {
                    break;
                }

                System.Threading.Thread.Sleep(50);
            }

            // The loop always runs at least once, so rc is the result of the last attempt; a
            // nonzero value means every attempt failed.
            LogHelper.WriteLog(LogHelper.LogType.INFO, $"EdnaResolution.Set({EdnaMaxWidth},{height}) result={rc}");
        }

        static System.Windows.Forms.Screen GetFirstScreen()
        {
            // Returns null when there are no screens; otherwise the first entry of AllScreens is
            // treated as the internal display.
            if (System.Windows.Forms.Screen.AllScreens.Length == 0) return null;
            return System.Windows.Forms.Screen.AllScreens[0];
        }

        static Utility.DisplayHelper.DM_DOTNET GetInternalDisplaySettings()
        {
            var displayDevice = GetFirstScreen();
            // Size has to hold the structure's byte size before EnumDisplaySettings fills in the
            // current mode.
            Utility.DisplayHelper.DM_DOTNET devMode = new Utility.DisplayHelper.DM_DOTNET() { Size = (short)Marshal.SizeOf(typeof(Utility.DisplayHelper.DM_DOTNET)) };
            Utility.DisplayHelper.EnumDisplaySettings(displayDevice.DeviceName, Utility.DisplayHelper.ENUM_CURRENT_SETTINGS, ref devMode);
            return devMode;
        }

        static Utility.DisplayHelper.DisplayOrientation GetInternalDisplayOrientation()
        {
            return GetInternalDisplaySettings().DisplayOrientation;
        }

        /// <summary>
        /// Only a switch to on triggers an update; a switch to off does nothing.
        /// </summary>
        private static void CameraEvent_IsCameraStateChanged(object sender, bool isCameraOn)
        {
            if (isCameraOn)
            {
                UpdateCameraRotationByDisplayRotation();
            }
        }

        private static void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // The settings are read once and used for both the rotation update and the resolution
            // check.
            var settings = GetInternalDisplaySettings();
            if (CameraEvent.IsCameraOn)
            {
                UpdateCameraRotationByDisplayRotation(settings.DisplayOrientation);
            }
            // Restoring happens only when the remembered height is not full height. For example,
            // with 1920x1080 remembered and the screen now at 1920x2560, SetResolution2(1920,
            // 1080) is called once, with no retry, and its result is ignored.
            if (RegSetting.EdnaLastHeight != EdnaMaxHeight)
            {
                if (settings.PelsWidth != RegSetting.EdnaLastWidth || settings.PelsHeight != RegSetting.EdnaLastHeight)
                {
                    LogHelper.WriteLog(LogHelper.LogType.INFO,
                        $"Display resolution is changed, restore to {RegSetting.EdnaLastWidth}x{RegSetting.EdnaLastHeight}");
                    ServiceLibrary.Edna.SetResolution2(RegSetting.EdnaLastWidth, RegSetting.EdnaLastHeight);
                }
            }
        }

        private static void UpdateCameraRotationByDisplayRotation()
        {
            // Reads the current orientation of the first screen and then applies the mapping
            // below.
            UpdateCameraRotationByDisplayRotation(GetInternalDisplayOrientation());
        }

        private static void UpdateCameraRotationByDisplayRotation(Utility.DisplayHelper.DisplayOrientation displayOrientation)
        {
            LogHelper.WriteLog(LogHelper.LogType.INFO, $"{nameof(UpdateCameraRotationByDisplayRotation)} : {displayOrientation}");
            // unit clockwise
            // camera rotation is counter-clockwise

            switch (displayOrientation)
            {
                case Utility.DisplayHelper.DisplayOrientation.Landscape:
                    IntelCameraControl.SetCameraRotation(0);
                    break;
                case Utility.DisplayHelper.DisplayOrientation.Angle90:
                    IntelCameraControl.SetCameraRotation(3);
                    break;
                case Utility.DisplayHelper.DisplayOrientation.Angle180:
                    IntelCameraControl.SetCameraRotation(2);
                    break;
                case Utility.DisplayHelper.DisplayOrientation.Angle270:
                    IntelCameraControl.SetCameraRotation(1);
                    break;
            }
        }
    }
}
