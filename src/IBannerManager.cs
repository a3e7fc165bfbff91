/*
 * Declares one method for posting a banner with a style, optional id, async action, progress
 * values (0 of 100 by default) and cancellation hooks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
	interface IBannerManager
	{
		int Post(string content, BannerStyle bannerStyle = BannerStyle.Information, int bannerId = 0, Func<Task> action = null, int valueNow = 0, int valueMax = 100, CancellationTokenSource cancellationTokenSource = null, Func<Task> cancel = null);
	}
}
