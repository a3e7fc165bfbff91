/*
 * One navigation entry that belongs to a group, with an icon, a title, a count text, its own
 * commands and an action that runs on selection.
 */
using System;
using System.Collections.Generic;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class NavLink
	{
		public NavGroup Group { get; }
		public string IconPath { get; }
		public string Title { get; set; }
		/// <summary>
		/// Held as text, so it is shown exactly as the caller formatted it.
		/// </summary>
		public string Count { get; }
		public bool IsActive { get; set; }
		public Action Navigate { get; }
		public int Level { get; set; }
		public List<Command> Commands { get; } = new List<Command>();

		public NavLink(NavGroup group, string iconPath, string title, string count, Action navigate)
		{
			// Both group and navigate are required; null for either throws at construction.
			Group = group ?? throw new ArgumentNullException(nameof(group));
			IconPath = iconPath;
			Title = title;
			Count = count;
			Navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
		}
	}
}
