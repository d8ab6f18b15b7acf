namespace SyneRex;

/// <summary>
/// The product icon and logo, read from app.ico and logo.png beside the program. Null when the
/// file is absent or unreadable; every caller then keeps its default look.
/// </summary>
internal static class AppBranding
{
    internal static Icon? LoadIcon()
    {
        try
        {
            string path = Path.Combine(AppPaths.AppDirectory, "app.ico");
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch
        {
            return null;
        }
    }

    internal static Image? LoadLogoImage()
    {
        try
        {
            string path = Path.Combine(AppPaths.AppDirectory, "logo.png");
            if (!File.Exists(path)) return null;
            // Copied out of the stream so the file is not held open while the image is shown.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch
        {
            return null;
        }
    }
}
