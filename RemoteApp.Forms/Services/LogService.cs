/*
 * Finds the log folder under the app data directory. To share the logs it zips that folder into a
 * single archive in the cache directory and opens the platform share sheet on it.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xamarin.Essentials;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class LogService : ILogService
    {
        public string GetLogFolder()
        {
            return Path.Combine(FileSystem.AppDataDirectory, "logs");
        }

        public Task ShareLogs()
        {
            var logFolderPath = GetLogFolder();
            var tempFilePath = Path.Combine(FileSystem.CacheDirectory, "logs.zip");
            // ZipFile.CreateFromDirectory throws if the target file already exists, so the archive
            // from an earlier share is deleted first.
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
            ZipFile.CreateFromDirectory(logFolderPath, tempFilePath);

            var shareFileRequest = new ShareFileRequest
            {
                Title = "Remote App Logs",
                File = new ShareFile(tempFilePath)
            };

            return Share.RequestAsync(shareFileRequest);
        }
    }
}
