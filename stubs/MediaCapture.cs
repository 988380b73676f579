// Stand-in for the Windows Runtime camera API (Windows.Media.Capture), which no package serves
// for net48 here and Mono can't run: a camera that is always there and prints each property it
// is sent, id and bytes in hex, on one console line, and prints a line when it is disposed.
using System;
using System.Threading.Tasks;
using Windows.Media.Devices;

namespace Windows.Media.Capture
{
    public class MediaCapture : IDisposable
    {
        public VideoDeviceController VideoDeviceController { get; } = new VideoDeviceController();

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Console.WriteLine("MediaCapture disposed");
        }
    }
}

namespace Windows.Media.Devices
{
    public class VideoDeviceController
    {
        public void SetDeviceProperty(string propertyId, object propertyValue)
        {
            Console.WriteLine($"SetDeviceProperty {propertyId} {BitConverter.ToString((byte[])propertyValue)}");
        }
    }
}

// Only EdnaHandler's using needs it.
namespace Windows.Storage.Streams { }
