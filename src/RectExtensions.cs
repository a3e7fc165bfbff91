using System.Windows;

namespace TalroNix.OnePassword
{
    internal static class RectExtensions
    {
        /// <summary>
        /// Confines this desired rect to the bounds of available.
        /// </summary>
        /// <param name="desired">The desired rectangle</param>
        /// <param name="available">A rectangle to confine to</param>
        /// <returns>A rectangle which is equal to or smaller than available, and positioned within it</returns>
        public static Rect ConfineTo(this Rect desired, Rect available)
        {
            // Size is clamped first so the offsets below can always fit the rect inside available.
            if (desired.Width > available.Width)
            {
                desired.Width = available.Width;
            }

            if (desired.Height > available.Height)
            {
                desired.Height = available.Height;
            }

            // Right and bottom are pulled in before left and top, so when still too large the
            // top-left edge wins.
            if (desired.Right > available.Right)
            {
                // E.g. desired 100..300 in available 0..250 shifts by -50 to 50..250.
                desired.Offset(available.Right - desired.Right, 0);
            }

            if (desired.Bottom > available.Bottom)
            {
                desired.Offset(0, available.Bottom - desired.Bottom);
            }

            // Only reachable by starting left of available, since the width already fits.
            if (desired.Left < available.Left)
            {
                desired.Offset(available.Left - desired.Left, 0);
            }

            if (desired.Top < available.Top)
            {
                desired.Offset(0, available.Top - desired.Top);
            }

            return desired;
        }
    }
}
