/*
 * Locks the app when Run finds the configured seconds have passed since the last recorded suspend;
 * a setting of zero or less disables it.
 */
using System;
using TalroNix.OnePassword.Framework;

namespace TalroNix.OnePassword.Skate
{
    internal sealed class AutoLockFeature
    {
        /// <summary>
        /// Starting at MinValue means a Run before any suspend locks whenever the feature is
        /// enabled.
        /// </summary>
        private DateTime LastSuspendTimeUtc = DateTime.MinValue;

        public void ApplicationSuspending()
        {
            LastSuspendTimeUtc = DateTime.UtcNow;
        }

        public void Run()
        {
            var delay = Singleton<Config>.One.AutoLockSeconds;
            if (delay > 0)
            {
                var isExpired = LastSuspendTimeUtc.AddSeconds(delay) <= DateTime.UtcNow;
                if (isExpired)
                {
                    The.AppHost.Lock($"auto lock after {delay}+ sec");
                }
            }
        }
    }
}
