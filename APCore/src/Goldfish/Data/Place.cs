/*
 * Represents a location that measurements can be assigned to, compared by Id for equality and
 * sorted by its display name. When the stored value is null, Name falls back to Building and
 * Building falls back to Site. The picture is decoded on every read in the same way as for Person,
 * and the ImageManager "places" image is used when no bytes are stored.
 */
using System;
using System.Collections.Generic;
using LanleLia.Squid.Resources;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LanleLia.Squid.Data;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Represents a location ('place') that a noise measurement ([Measurement]) can be assigned to.
    /// </summary>
    /// <remarks>
    /// Locations are split up into building and site to allow for future expansion into more
    /// complicated management of noise data.
    /// </remarks>
    public class Place : IComparable
    {

        /// <summary>
        /// A shared instance with Id 0, equal under Equals to any other place whose Id is still 0.
        /// </summary>
        public static Place BLANK = new Place();

        private int id;
        private string name;
        private string building;
        private string site;
        private byte[] picture;
        private string notes;

        private IList<GoldfishMeasurement> measurements;

        public int Id { get { return id; } set { id = value; } }
        /// <summary>
        /// Only null triggers the fallback, not "". With name and building null and site "North",
        /// Name gives "North", but a name of "" stays "".
        /// </summary>
        public string Name { get { if (name == null) return Building; return name; } set { name = value; } }
        public string Building { get { if (building == null) return Site; return building; } set { building = value; } }
        public string Site { get { return site; } set { site = value; } }
        public byte[] Picture { get { return picture; } set { picture = value; } }
        public BitmapImage PictureThumbnail { get { return GetPicture(true); } }
        public BitmapImage PictureFull { get { return GetPicture(false); } }

        private BitmapImage GetPicture(bool thumbnail)
        {

            // There is no exception handling here, so bytes that cannot be decoded make EndInit
            // throw to the caller.
            if (Picture != null && Picture.Length > 0)
            {
                MemoryStream stream = new MemoryStream(Picture);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                if (thumbnail)
                    image.DecodePixelWidth = 128;
                image.StreamSource = stream;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                stream.Close();
                stream.Dispose();
                return image;
            }
            else
                return new BitmapImage(new Uri(ImageManager.GetPath("places")));
        }
        public string Notes { get { return notes; } set { notes = value; } }

        public Place()
        {
            id = 0;
            name = "";
            building = "";
            site = "";
            picture = new byte[0];
            notes = "";
        }

        public Place(int id, string name, string building, string site, byte[] picture, string notes)
        {
            this.id = id;
            this.name = name;
            this.building = building;
            this.site = site;
            this.picture = picture;
            this.notes = notes;
        }

        public Place(Place place)
        {
            this.id = place.id;
            this.name = place.name;
            this.building = place.building;
            this.site = place.site;
            this.picture = place.picture;
            this.notes = place.notes;
        }

        /// <summary>
        /// Returns the stored name field rather than the Name property, so the Building and Site
        /// fallback does not apply here and a null name gives null.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Gets or sets the collection of assignments/[Measurement]s assigned to this place.
        /// </summary>
        public IList<GoldfishMeasurement> Measurements
        {
            get { if (measurements == null) measurements = new List<GoldfishMeasurement>(); return measurements; }
            set { measurements = value; }
        }

        public override bool Equals(object obj)
        {
            return (obj is Place) && id.Equals(((Place)obj).id);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            // Compares by the Name property, so fallback names are included, and places with equal
            // names compare as 0 even when their Ids differ.
            if (obj is Place)
                return Name.CompareTo(((Place)obj).Name);
            else
                throw new ArgumentException("Object is not a Place");
        }
    }
}
