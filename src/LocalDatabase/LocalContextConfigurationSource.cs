/*
 * Configuration source that hands its stored database path to a new
 * LocalContextConfigurationProvider each time the builder calls Build.
 */
using Microsoft.Extensions.Configuration;

namespace TalroNix.OnePassword.LocalDatabase
{
    public sealed class LocalContextConfigurationSource : IConfigurationSource
    {
        public LocalContextConfigurationSource(string databasePath)
        {
            DatabasePath = databasePath;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new LocalContextConfigurationProvider(DatabasePath);
        }

        private readonly string DatabasePath;
    }
}
