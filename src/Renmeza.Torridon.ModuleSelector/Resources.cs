/*
 * Draws the small 16×16 marks of the module list once, when the class is first used, and keeps
 * them for the life of the program.
 */
using System.Drawing;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    ///     The small images of the module list: plain drawn marks
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Fully transparent image that the selector grid shows in image cells that have no value.
        /// </summary>
        internal static readonly Image Blank = new Bitmap(16, 16);
        internal static readonly Image Favourite = Mark("★", Color.Goldenrod);
        internal static readonly Image NotFavourite = Mark("☆", Color.Gray);
        internal static readonly Image Locked = Mark("■", Color.Gray);
        internal static readonly Image Error = Mark("!", Color.Red);
        internal static readonly Image UpdateIcon = Mark("↑", Color.Green);
        internal static readonly Image IncompleteDevice = Mark("?", Color.DarkOrange);

        /// <summary>
        /// Draws the text in bold at the top-left of a new transparent bitmap. The drawing objects
        /// are disposed, and the bitmap is returned for the caller to keep.
        /// </summary>
        private static Image Mark(string Text, Color Colour)
        {
            Bitmap Image = new Bitmap(16, 16);
            using (Graphics G = Graphics.FromImage(Image))
            using (Font F = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold))
            using (Brush B = new SolidBrush(Colour))
            {
                G.DrawString(Text, F, B, 0, 0);
            }
            return Image;
        }
    }
}
