/*
 * Reads the creation time, camera maker and camera model from an image file's embedded property
 * items, and keeps a default for any of these that it does not find.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Drawing.Imaging;
using System.Text;

namespace LanleLia.Goldfish.Data
{
    public class ExifData
    {
        private DateTime creationTime;
        private string cameraManufacturer;
        private string cameraModel;

        public DateTime CreationTime { get { return creationTime; } }
        public string Camera { get { return cameraManufacturer + " " + cameraModel; } }

        /// <summary>
        /// These are the defaults when a tag is missing: DateTime.MinValue and Unknown, so Camera
        /// then gives Unknown Unknown.
        /// </summary>
        public ExifData()
        {
            creationTime = new DateTime();
            cameraManufacturer = "Unknown";
            cameraModel = "Unknown";
        }

        public static ExifData Extract(string filename)
        {
            ExifData data = new ExifData();
            Image image = new Bitmap(filename);
            PropertyItem[] propertyItems= image.PropertyItems;
            ASCIIEncoding encoding = new ASCIIEncoding();
            foreach (PropertyItem p in propertyItems)
            {
                // The loop stops at the creation-time tag, so maker and model items that come
                // after it are not read and keep Unknown.
                if (p.Id == 0x0132)
                {
                    // Tag bytes are ASCII with a terminating NUL, which is removed before parsing.
                    // Text not in this exact colon-separated form throws FormatException out of
                    // Extract.
                    String value = encoding.GetString(p.Value).TrimEnd('\0');
                    data.creationTime = DateTime.ParseExact(value, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                    break;
                }
                else if (p.Id == 0x010f)
                {
                    String value = encoding.GetString(p.Value).TrimEnd('\0');
                    data.cameraManufacturer = value;
                }
                else if (p.Id == 0x0110)
                {
                    String value = encoding.GetString(p.Value).TrimEnd('\0');
                    data.cameraModel = value;
                }
            }
            image.Dispose();
            return data;
        }
    }
}
