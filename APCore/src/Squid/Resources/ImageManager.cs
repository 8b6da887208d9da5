using System;
using System.Drawing;
using System.IO;

namespace LanleLia.Squid.Resources
{
    /// <summary>
    /// Finds the program's images by name: each is a PNG file in the "images" folder beside the
    /// program, named after it ("window" is images/window.png).
    /// </summary>
    public static class ImageManager
    {
        private static readonly string IMAGE_DIR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");

        /// <summary>
        /// The absolute path of the named image, usable in a Uri; the file need not exist.
        /// </summary>
        public static string GetPath(string name)
        {
            return Path.Combine(IMAGE_DIR, name + ".png");
        }

        public static bool Exists(string name)
        {
            return File.Exists(GetPath(name));
        }

        /// <summary>
        /// Loads the image into memory, so the file is not held open.
        /// </summary>
        public static Image LoadImage(string name)
        {
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(GetPath(name))))
            {
                return new Bitmap(Image.FromStream(stream));
            }
        }

        public static Image LoadImage(string name, Size size)
        {
            using (Image image = LoadImage(name))
            {
                return new Bitmap(image, size);
            }
        }

        public static Icon LoadIcon(string name)
        {
            using (Bitmap bitmap = new Bitmap(LoadImage(name)))
            {
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
