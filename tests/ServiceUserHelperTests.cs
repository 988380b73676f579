/*
 * Drives the helper end to end: its entry point and private EdnaHandler methods are called through
 * reflection, the display mode sits in a temp file named by USER32_DISPLAY, and camera use is
 * faked by writing LastUsedTimeStop under the current user's webcam consent key. xUnit builds a
 * new instance for each test, so the constructor clears the settings key and the test app's camera
 * keys and captures console output. Dispose restores the console and removes those keys again.
 * Tests check the display file, the stored settings and the printed lines.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HPSystemEventUtilityServiceUserHelper;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the stand-in display and the program's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceUserHelper.Tests
{
    public class ServiceUserHelperTests : IDisposable
    {
        const string SettingsKey = @"Software\IXVEVO\IXVEVO System Event Utility\Service User Helper";
        const string WebcamKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";
        const string TestApp = "ServiceUserHelperTests";

        /// <summary>
        /// Each instance gets its own file, so one test's display mode never carries into the next.
        /// </summary>
        readonly string display = Path.GetTempFileName();
        readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Captured before the constructor redirects Console, so Dispose can put the real writer
        /// back.
        /// </summary>
        readonly TextWriter realConsole = Console.Out;

        public ServiceUserHelperTests()
        {
            Environment.SetEnvironmentVariable("USER32_DISPLAY", display);
            // Passing false keeps a missing key from throwing, so leftovers from an earlier run
            // are cleared without a check first.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(WebcamKey + @"\" + TestApp, false);
            Registry.CurrentUser.DeleteSubKeyTree(WebcamKey + @"\NonPackaged\" + TestApp, false);
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(realConsole);
            Registry.CurrentUser.DeleteSubKeyTree(WebcamKey + @"\" + TestApp, false);
            Registry.CurrentUser.DeleteSubKeyTree(WebcamKey + @"\NonPackaged\" + TestApp, false);
            File.Delete(display);
        }

        static void Run(params string[] args)
        {
            // The args array is wrapped in an object array so the whole string array goes through
            // as one argument, not spread out as several.
            typeof(EdnaHandler).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static void CallEdnaHandler(string name, params object[] args)
        {
            // Looks up only private static members; if a name no longer matches, GetMethod returns
            // null and the test fails with NullReferenceException.
            typeof(EdnaHandler).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, args);
        }

        void SetDisplay(string mode)
        {
            File.WriteAllText(display, mode + "\n");
        }

        string Display()
        {
            return File.ReadAllText(display).Trim();
        }

        static void SetCamera(string app, long lastUsedTimeStop)
        {
            // Registry.SetValue creates any missing key on the path. Zero marks the app as still
            // using the camera; any other value marks it as stopped.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + WebcamKey + @"\" + app, "LastUsedTimeStop", lastUsedTimeStop, RegistryValueKind.QWord);
        }

        // The header's Flags, bytes 16 to 23, carry the rotation.
        static string CameraGot(int rotation)
        {
            // The rotation is written after a literal 0, so only rotations 0 to 9 give a matching
            // byte; for example, 3 gives -03-.
            return $"-20-00-00-00-00-00-00-00-0{rotation}-00-00-00-00-00-00-00-";
        }

        [Fact]
        public void EdnaResolutionHoldsTheDisplayAtTheAskedHeight()
        {
            SetDisplay("2560 1920 1 1");
            Run("EdnaResolution", "1440");
            Assert.Equal("1920 1440 0 0", Display());
            Assert.Equal(1440, RegSetting.EdnaLastHeight);
            Assert.Equal(1920, RegSetting.EdnaLastWidth);

            Run("EdnaResolution", "2560");
            Assert.Equal("1920 2560 0 1", Display());

            SetDisplay("1920 2560 2 1");
            Run("EdnaResolution", "2560");
            Assert.Equal("1920 2560 2 1", Display());
            // Asking for the height the display already has leaves the file as it was and only
            // logs this line.
            Assert.Contains("Set nothing, same resolution", console.ToString());
        }

        [Fact]
        public void EdnaLongRunSendsTheDisplayOrientationToTheCamera()
        {
            SetDisplay("2560 1920 1 1");
            SetCamera(TestApp, 0);
            // Started on a thread of its own, so no stack of this one still holds the mutex.
            var start = new Thread(() => CallEdnaHandler("StartEdnaLongRun"));
            start.Start();
            start.Join();
            Assert.Contains(CameraGot(3), console.ToString());

            // The instance mutex outlives a collection, so a second start is still refused.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using (new Mutex(false, EdnaHandler.ArgEdnaLongRun, out bool createdNew))
            {
                Assert.False(createdNew);
            }

            // The watch reports the camera turning on again.
            SetCamera(TestApp, 1);
            // The watch rechecks about once a second, so 2.5 s lets it see the camera go off
            // before the display turns, and then see it come on again afterwards.
            Thread.Sleep(2500);
            SetDisplay("1920 2560 2 1");
            SetCamera(TestApp, 0);
            Thread.Sleep(2500);
            Assert.Contains(CameraGot(2), console.ToString());
            // The first camera is disposed when the second is opened.
            Assert.Contains("MediaCapture disposed", console.ToString());
        }

        [Fact]
        public void DisplayChangeRestoresAForcedHeightOnly()
        {
            // Turned 90 degrees, the stored 1920 x 1440 is applied as 1440 x 1920; the camera,
            // being on, is sent the orientation.
            RegSetting.EdnaLastHeight = 1440;
            SetDisplay("1920 1080 1 0");
            SetCamera(@"NonPackaged\" + TestApp, 0);
            // Called directly with a null sender, as the system event would call it, so no real
            // display settings change.
            CallEdnaHandler("SystemEvents_DisplaySettingsChanged", null, EventArgs.Empty);
            Assert.Equal("1440 1920 1 0", Display());
            Assert.Contains(CameraGot(3), console.ToString());

            RegSetting.EdnaLastHeight = 2560;
            SetDisplay("1920 1080 0 1");
            CallEdnaHandler("SystemEvents_DisplaySettingsChanged", null, EventArgs.Empty);
            Assert.Equal("1920 1080 0 1", Display());
        }

        [Theory]
        [InlineData("")]
        [InlineData("EdnaResolution")]
        [InlineData("Unknown|1440")]
        [InlineData("EdnaResolution|")]
        [InlineData("EdnaResolution|1440|x")]
        public void OtherCommandLinesDoNothing(string args)
        {
            SetDisplay("1920 1080 0 0");
            // Splitting on '|' turns "" into one empty argument and "EdnaResolution|" into a
            // command followed by an empty value, so malformed values reach the parser as well.
            Run(args.Split('|'));
            Assert.Equal("1920 1080 0 0", Display());
            // The settings key is still absent after the run, so nothing was stored either.
            Assert.Null(Registry.CurrentUser.OpenSubKey(SettingsKey));
        }

        [Fact]
        public void SettingsFallBackTo1920x2560()
        {
            Assert.Equal(1920, RegSetting.EdnaLastWidth);
            // The constructor deleted the settings key, so these values are the defaults.
            Assert.Equal(2560, RegSetting.EdnaLastHeight);

            Registry.SetValue(@"HKEY_CURRENT_USER\" + SettingsKey, "EdnaLastHeight", "tall");
            // A stored value that is not a number is read as the default too.
            Assert.Equal(2560, RegSetting.EdnaLastHeight);
        }

        [Fact]
        public void CameraIsOnWhileAnAppHasNoStopTime()
        {
            Assert.False(CameraEvent.IsCameraOn);
            SetCamera(TestApp, 0);
            Assert.True(CameraEvent.IsCameraOn);
            // Any nonzero stop time counts as stopped, so this app no longer turns the camera on.
            SetCamera(TestApp, 133000000000000000);
            Assert.False(CameraEvent.IsCameraOn);
            SetCamera(@"NonPackaged\" + TestApp, 0);
            // The NonPackaged subkey is checked on its own and turns the camera on again.
            Assert.True(CameraEvent.IsCameraOn);
        }
    }
}
