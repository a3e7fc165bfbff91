using System;
using Microsoft.HockeyApp;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Carries the fields of an update version record for the update client.
    /// </summary>
    internal sealed class AppVersion : IAppVersion
    {
        /// <summary>
        /// The text after the last dot of Version, e.g. "1.2.345" gives "345"; with no dot the
        /// whole Version is returned, and null Version gives an empty string.
        /// </summary>
        public string BuildString => Version?.Substring(Version.LastIndexOf(".") + 1) ?? "";
        public string AppId { get; set; }
        public long Appsize { get; set; }
        public string AppSizeReadable { get; set; }
        public string DeviceFamily { get; set; }
        public int Id { get; set; }
        public bool Mandatory { get; set; }
        public string MinimumOsVersion { get; set; }
        public string Notes { get; set; }
        public string PublicIdentifier { get; set; }
        public string Shortversion { get; set; }
        public string ShortversionAndVersion { get; set; }
        public DateTime? TimeStamp { get; set; }
        public long? Timestamp { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
    }
}
