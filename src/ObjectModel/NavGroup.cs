/*
 * A titled group of navigation links; ToString returns the title.
 */
using TalroNix.OnePassword.Framework;
using System.Collections.Generic;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class NavGroup : IHaveTitle
	{
		public string Title { get; }
		/// <summary>
		/// The list is created empty and filled by callers.
		/// </summary>
		public List<NavLink> Links { get; } = new List<NavLink>();

		public NavGroup(string title)
		{
			Title = title;
		}

		public override string ToString() => Title;
	}
}
