/*
 * Represents a person that measurements can be assigned to, with identity, department, notes and
 * an optional picture stored as raw image bytes. Equals and GetHashCode use only the Id, while
 * sorting uses the last-name-first full name with Id as the tie-breaker. The picture is decoded
 * into a WPF bitmap on every read, and the ImageManager "people" image is used when no bytes are
 * stored.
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
    public class Person : IComparable
    {

        /// <summary>
        /// A single shared instance with Id 0; any unsaved Person, whose Id is also 0, is equal to
        /// it under Equals.
        /// </summary>
        public static Person BLANK = new Person();

        private int id;
        private string identifier;
        private string firstNames;
        private string lastName;
        private string department;
        private string notes;
        private byte[] picture;

        private IList<GoldfishMeasurement> measurements;

        public int Id { get { return id; } set { id = value; } }
        public string Identifier { get { return identifier; } set { identifier = value; } }
        /// <summary>
        /// A null first name reads back as "", as LastName does below, so FullName and sorting
        /// never see null from these two.
        /// </summary>
        public string FirstNames { get { if (firstNames == null) return "";  return firstNames; } set { firstNames = value; } }
        public string LastName
        {
            get
            {
                if (lastName == null)
                    return "";
                return lastName;
            }
            set
            {
                lastName = value;
            }
        }
        public string Department { get { return department; } set { department = value; } }
        public string Notes { get { return notes; } set { notes = value; } }
        public byte[] Picture { get { return picture; } set { picture = value; } }
        public BitmapImage PictureThumbnail { get { return GetPicture(true); } }
        public BitmapImage PictureFull { get { return GetPicture(false); } }

        private BitmapImage GetPicture(bool thumbnail)
        {

            // An empty array counts as no picture, and that is what the parameterless constructor
            // stores.
            if (Picture != null && Picture.Length > 0)
            {
                MemoryStream stream = new MemoryStream(Picture);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                if (thumbnail)
                    image.DecodePixelWidth = 128;
                image.StreamSource = stream;
                // OnLoad makes EndInit read the whole stream, which is why the stream can be
                // closed right afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                stream.Close();
                stream.Dispose();
                return image;
            }
            else
                return new BitmapImage(new Uri(ImageManager.GetPath("people")));
        }
        /// <summary>
        /// When both names are empty, this gives a single space.
        /// </summary>
        public string FullName { get { return FirstNames + " " + LastName; } }
        public string FullNameR { get { return LastName + " " + FirstNames; } }

        public Person()
        {
            id = 0;
            identifier = "";
            firstNames = "";
            lastName = "";
            department = "";
            notes = "";
            picture = new byte[0];
        }

        public Person(int id, string identifier, string firstNames, string lastName, string department, string notes, byte[] picture)
        {
            this.id = id;
            this.identifier = identifier;
            this.firstNames = firstNames;
            this.lastName = lastName;
            this.department = department;
            this.notes = notes;
            this.picture = picture;
        }

        /// <summary>
        /// Copies field by field. The picture array is shared rather than duplicated, and
        /// Measurements is not copied, so the copy gets a new empty list when it is first read.
        /// </summary>
        public Person(Person p)
        {
            this.id = p.id;
            this.identifier = p.identifier;
            this.firstNames = p.firstNames;
            this.lastName = p.lastName;
            this.department = p.department;
            this.notes = p.notes;
            this.picture = p.picture;
        }

        public override string ToString()
        {
            return FullName;
        }

        /// <summary>
        /// Gets or sets the collection of assignments/[Measurement]s assigned to this person.
        /// </summary>
        public IList<GoldfishMeasurement> Measurements
        {
            // The list is created lazily, so the getter never returns null; assigning null just
            // means the next read starts a new empty list.
            get { if (measurements == null) measurements = new List<GoldfishMeasurement>(); return measurements; }
            set { measurements = value; }
        }

        public override bool Equals(object obj)
        {
            return (obj is Person) && id.Equals(((Person)obj).id);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            if (obj is Person)
            {
                // Sorting is by the "LastName FirstNames" text. Two people with the same names are
                // ordered by Id, so only the same Id compares as 0.
                int compare = FullNameR.CompareTo(((Person)obj).FullNameR);
                if (compare == 0)
                    return Id.CompareTo(((Person)obj).Id);
                else
                    return compare;
            }
            else
                throw new ArgumentException("Object is not a Person");
        }
    }
}
