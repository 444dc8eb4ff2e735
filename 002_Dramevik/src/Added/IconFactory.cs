using Eto.Drawing;
using Eto.Forms;

namespace Dramevik.Base
{
    /// <summary>
    /// The product's icon for the dialogs, read from the embedded resource <c>Dramevik.Base.AppIcon.png</c>.
    /// The first commit holds no icon, so the dialogs show none.
    /// </summary>
    internal static class IconFactory
    {
        private const string IconResource = "Dramevik.Base.AppIcon.png";

        private static Bitmap? LoadBitmap()
        {
            using var stream = typeof(IconFactory).Assembly.GetManifestResourceStream(IconResource);
            return stream == null ? null : new Bitmap(stream);
        }

        internal static Icon? LoadAppIcon()
        {
            var bitmap = LoadBitmap();
            return bitmap == null ? null : new Icon(1f, bitmap);
        }

        internal static ImageView CreateIconImageView() => new() { Image = LoadBitmap() };
    }
}
