/*
 * Serilog file-sink hook that writes a header line with the app name, version and platform at the
 * start of each new, empty log file.
 */
using Serilog.Sinks.File;
using System;
using System.IO;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RemoteApp.Forms.Services
{
    public class LoggingFileLifecycleCycleHooks : FileLifecycleHooks
    {
        public override Stream OnFileOpened(Stream underlyingStream, Encoding encoding)
        {
            if (underlyingStream.Length == 0)
            {
                // leaveOpen keeps the sink's stream usable after the writer is disposed. Both
                // flushes push the header out before any log entries are written.
                using (var writer = new StreamWriter(underlyingStream, encoding, 1024, leaveOpen: true))
                {
                    writer.WriteLine($"{AppInfo.Name}, Version: {VersionTracking.CurrentVersion}, OS: {Device.RuntimePlatform}");
                    writer.Flush();
                    underlyingStream.Flush();
                }
            }
            return base.OnFileOpened(underlyingStream, encoding);
        }
    }
}
