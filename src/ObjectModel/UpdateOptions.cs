/*
 * Holds update-checking settings read from the "update:" configuration section. Nothing is read
 * until Refresh runs, so before that every flag is false and both intervals are zero. A missing
 * key also yields false or TimeSpan.Zero, and each Refresh replaces all five values.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class UpdateOptions
	{
		public bool IsBetaVisible { get; private set; }
		public bool IsBetaEnabled { get; private set; }
		public bool IsAutoCheckingForUpdates { get; private set; }
		public TimeSpan TimeBetweenCheckForUpdates { get; private set; }
		public TimeSpan DelayBeforeFirstCheckForUpdates { get; private set; }

		public void Refresh()
		{
			IsBetaVisible = The.Configuration.GetValue<bool>("update:isBetaVisible");
			IsBetaEnabled = The.Configuration.GetValue<bool>("update:isBetaEnabled");
			IsAutoCheckingForUpdates = The.Configuration.GetValue<bool>("update:isAutoCheckingForUpdates");
			TimeBetweenCheckForUpdates = The.Configuration.GetValue<TimeSpan>("update:timeBetweenCheckForUpdates");
			DelayBeforeFirstCheckForUpdates = The.Configuration.GetValue<TimeSpan>("update:delayBeforeFirstCheckForUpdates");
		}
	}
}
