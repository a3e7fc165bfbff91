using System.IO;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    sealed class SettingsWriteThread : BackgroundThread
    {
        protected override async Task ExecuteAsync()
        {
            var localAppData = System.Environment.ExpandEnvironmentVariables("%localappdata%\\1password\\data");
            var data = The.Settings.ToUserJson().ToString();

            try
            {
                // Only IOException is caught, so a failure to write user.json is logged to the
                // console and the thread carries on instead of ending.
                // The user data folder is created on the first write.
                Directory.CreateDirectory(localAppData);
                File.WriteAllText(Path.Combine(localAppData, "user.json"), data);
            }
            catch (IOException exception)
            {
                The.Console.Error($"saving settings\n{exception}");
            }

            // Yields once so the method stays asynchronous even though the write above runs
            // synchronously.
            await Task.Yield();
        }
    }
}
