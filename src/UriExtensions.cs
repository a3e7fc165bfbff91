/*
 * Splits the naked domain of a URI's host into its dot-separated labels.
 */
using System;

namespace TalroNix.OnePassword
{
	internal static class UriExtensions
	{
		public static string[] GetNakedDomains(this Uri uri)
		{
			return UrlTools.GetNakedDomainFromHost(UrlTransform.Apply(uri.DnsSafeHost)).Split('.');
		}
	}
}
