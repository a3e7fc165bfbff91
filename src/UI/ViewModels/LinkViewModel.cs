/*
 * Describes one navigation link: its glyph, nesting level, title, optional count, the action run
 * on activation and optional extra commands. Two static tables map a category uuid to a
 * one-character glyph string, one for light and one for dark backgrounds; LinksViewModel uses the
 * dark table for its category links.
 */
using System;
using System.Collections.Generic;

namespace TalroNix.OnePassword.UI.ViewModels
{
    /// <summary>
    /// Represents the quick filter links in the navigation pane.
    /// </summary>
    internal sealed class LinkViewModel
    {
        public LinkViewModel(string glyph, int level, string title, int? count, Action<MaxiViewModel> activate, IEnumerable<LinkCommand> commands = null)
        {
            Glyph = glyph;
            Level = level;
            Title = title;
            Count = count;
            // Activation is required, so a null action fails here rather than when the link is
            // clicked.
            Activate = activate ?? throw new ArgumentNullException(nameof(activate));
            Commands = commands;
        }

        public string Glyph { get; }

        /// <summary>
        /// The level may be used to create nested indentation of links, such as with tags.
        /// </summary>
        public int Level { get; }

        public string Title { get; }

        /// <summary>
        /// Nullable; every link built by LinksViewModel passes a number.
        /// </summary>
        public int? Count { get; }

        public Action<MaxiViewModel> Activate { get; }

        /// <summary>
        /// Null when no commands are given; LinksViewModel only attaches a command list to the
        /// Trash link.
        /// </summary>
        public IEnumerable<LinkCommand> Commands { get; }

        /// <summary>
        /// Returns the glyph for a category on a light background; an unknown uuid gets the "~"
        /// default, and a null uuid also falls to the default case of the switch.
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
                    return "*"; // credit card
                case "102":
                    return "+";
                case "006":
                    return ",";
                case "103":
                    return "-";
                case "111":
                    return ".";
                case "004":
                    return "/"; // identity
                case "001":
                    return "{"; // login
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
                    return "?"; // secure note
                case "110":
                    return "<";
                case "108":
                    return "m";
                default:
                    return "~";
            }
        }

        /// <summary>
        /// Covers the same uuids as the light table with different characters for most entries;
        /// "100", "108" and "109" map to the same glyph in both, and unknown uuids share "~".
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
                    return "X"; // credit card
                case "102":
                    return "Y";
                case "006":
                    return "Z";
                case "103":
                    return "a";
                case "111":
                    return "b";
                case "004":
                    return "c"; // identity
                case "001":
                    return "d"; // login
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
                    return "k"; // secure note
                case "110":
                    return "l";
                case "108":
                    return "m";
                default:
                    return "~";
            }
        }
    }
}
