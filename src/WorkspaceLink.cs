/*
 * Describes a navigation link, with its category filter, glyph, level, title, optional commands
 * and a mutable count, and owns the ScreenLink that shows it. It also provides the two
 * category-to-glyph tables.
 */
using System;
using System.Collections.Generic;

namespace TalroNix.OnePassword
{
    internal sealed class WorkspaceLink
    {
        public string CategoryFilter { get; }
        public string Glyph { get; }
        public int Level { get; }
        public string Title { get; }
        /// <summary>
        /// Settable count; its ScreenLink picks up a new value only when that link is refreshed.
        /// </summary>
        public int? Count { get; set; }
        public IEnumerable<LinkCommand> Commands { get; }

        public WorkspaceLink(string categoryFilter, string glyph, int level, string title, IEnumerable<LinkCommand> commands = null)
        {
            CategoryFilter = categoryFilter;
            Glyph = glyph;
            Level = level;
            Title = title;
            Commands = commands;
            // Created last, after every property is assigned, because ScreenLink reads them
            // through this object.
            Screen = new ScreenLink(this);
        }

        public ScreenLink Screen { get; }

        #region Compilations

        /// <summary>
        /// Maps a category code to a one-character glyph string. Any code not listed, including
        /// null, falls to the default "~".
        /// </summary>
        public static string GetCategoryGlyphForLightBackground(string categoryUuid)
        {
            switch (categoryUuid)
            {
                case "100":
                    return "V";
                case "101":
                    return ")";
                case "002":
                    return "*";
                case "102":
                    return "+";
                case "006":
                    return ",";
                case "103":
                    return "-";
                case "111":
                    return ".";
                case "004":
                    return "/";
                case "001":
                    return "{";
                case "105":
                    return "[";
                case "109":
                    return "f";
                case "104":
                    return "\\";
                case "106":
                    return "]";
                case "005":
                    return "^";
                case "107":
                    return "_";
                case "003":
                    return "?";
                case "110":
                    return "<";
                case "108":
                    return "m";
                default:
                    return "~";
            }
        }

        /// <summary>
        /// Same codes as the light-background table but mostly different characters. "100", "109",
        /// "108" and the default return the same value in both tables.
        /// </summary>
        public static string GetCategoryGlyphForDarkBackground(string categoryUuid)
        {
            switch (categoryUuid)
            {
                case "100":
                    return "V";
                case "101":
                    return "W";
                case "002":
                    return "X";
                case "102":
                    return "Y";
                case "006":
                    return "Z";
                case "103":
                    return "a";
                case "111":
                    return "b";
                case "004":
                    return "c";
                case "001":
                    return "d";
                case "105":
                    return "e";
                case "109":
                    return "f";
                case "104":
                    return "g";
                case "106":
                    return "h";
                case "005":
                    return "i";
                case "107":
                    return "j";
                case "003":
                    return "k";
                case "110":
                    return "l";
                case "108":
                    return "m";
                default:
                    return "~";
            }
        }

        #endregion
    }

    /// <summary>
    /// Pairs a display title with the LinkAction it runs. Both are stored as given, without null
    /// checks.
    /// </summary>
    internal sealed class LinkCommand
    {
        public LinkCommand(string title, LinkAction action)
        {
            Title = title;
            Action = action;
        }

        public string Title { get; }
        public LinkAction Action { get; }
    }
}
