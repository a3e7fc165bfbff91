/*
 * Splits a URI's host, after transformation and reduction to its naked domain, into dot-separated
 * labels.
 */
using System;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.Browsers
{
	public static class UriExtensions
	{
		public static string[] GetNakedDomains (this Uri uri)
		{
			return UrlTools.GetNakedDomainFromHost(UrlTransform.Apply(uri.DnsSafeHost)).Split(new char[] { '.' });
		}
	}
}
