using Eto.Drawing;
using Eto.Forms;

namespace Dramevik.Base
{
    /// <summary>
    /// The product's icon for the dialogs, read from the embedded resource <c>Dramevik.Base.AppIcon.png</c>.
    /// The first commit holds no icon; in its place the dialogs show a plain square.
    /// </summary>
    internal static class IconFactory
    {
        private const string IconResource = "Dramevik.Base.AppIcon.png";

        private static Bitmap LoadBitmap()
        {
            using var stream = typeof(IconFactory).Assembly.GetManifestResourceStream(IconResource);
            if (stream != null)
                return new Bitmap(stream);

            var bitmap = new Bitmap(32, 32, PixelFormat.Format32bppRgba);
            using (var graphics = new Graphics(bitmap))
                graphics.FillRectangle(Colors.SteelBlue, 0, 0, 32, 32);
            return bitmap;
        }

        internal static Icon LoadAppIcon() => new(1f, LoadBitmap());

        internal static ImageView CreateIconImageView() => new() { Image = LoadBitmap() };
    }
}
