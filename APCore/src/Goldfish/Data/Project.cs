/*
 * Represents a project that groups measurements and may sit under a parent project. The parent is
 * held both as ParentId and as an object reference. The id-based constructor stores only the id
 * and leaves Parent null, so ParentName reads "" until the caller links the parent object.
 * Equality is by Id and sorting is by Name, and picture bytes are decoded on every read, with the
 * ImageManager "projects" image as the fallback.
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
    /// Represents a project or department. This will be a container for assignments [Measurement]s.
    /// </summary>
    public class Project : IComparable
    {
        /// <summary>
        /// A shared instance with Id 0 and ParentId 0, equal under Equals to any project that has
        /// not yet been given an Id.
        /// </summary>
        public static Project BLANK = new Project();

        private int id;
        private string name;
        private string notes;
        private int parentId;
        private Project parent;
        private byte[] picture;

        private IList<GoldfishMeasurement> measurements;


        public int Id { get { return id; } set { id = value; } }
        public string Name
        {
            get
            {
                // A null name reads back as "", so ParentName and CompareTo never see null through
                // it, although ToString reads the field directly and can still return null.
                if (name == null)
                    return "";
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string Notes { get { return notes; } set { notes = value; } }
        public int ParentId { get { return parentId; } set { parentId = value; } }
        public Project Parent { get { return parent; } set { parent = value; } }
        public string ParentName
        {
            get
            {
                if (parent != null)
                    return parent.Name;
                else
                    return "";
            }
        }
        public byte[] Picture { get { return picture; } set { picture = value; } }
        public BitmapImage PictureThumbnail { get { return GetPicture(true); } }
        public BitmapImage PictureFull { get { return GetPicture(false); } }

        private BitmapImage GetPicture(bool thumbnail)
        {

            if (Picture != null && Picture.Length > 0)
            {
                // Bytes with no matching image decoder make EndInit throw NotSupportedException,
                // and the default image is shown instead. Other exceptions are not caught.
                try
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
                catch (NotSupportedException)
                {
                    return new BitmapImage(new Uri(ImageManager.GetPath("projects")));
                }
            }
            else
                return new BitmapImage(new Uri(ImageManager.GetPath("projects")));
        }



        public Project()
        {
            id = 0;
            name = "";
            notes = "";
            parentId = 0;
            picture = new byte[0];
        }

        /// <summary>
        /// Here parent is an id; the Project object itself must be assigned to Parent separately.
        /// </summary>
        public Project(int id, string name, string notes, int parent, byte[] picture)
        {
            this.id = id;
            this.name = name;
            this.notes = notes;
            this.parentId = parent;
            this.parent = null;
            this.picture = picture;
        }

        public Project(Project project)
        {
            this.id = project.id;
            this.name = project.name;
            this.notes = project.notes;
            this.parentId = project.parentId;
            // The parent object and the picture array are shared by reference rather than copied,
            // and the copy starts with an empty Measurements list.
            this.parent = project.parent;
            this.picture = project.picture;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Gets or sets the collection of assignments/[Measurement]s assigned to this project.
        /// </summary>
        public IList<GoldfishMeasurement> Measurements
        {
            get { if (measurements == null) measurements = new List<GoldfishMeasurement>(); return measurements; }
            set { measurements = value; }
        }

        public override bool Equals(object obj)
        {
            return (obj is Project) && id.Equals(((Project)obj).id);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            // Only names are compared, so two projects with the same name compare as 0 even though
            // Equals, which uses Id, still tells them apart.
            if (obj is Project)
                return Name.CompareTo(((Project)obj).Name);
            else
                throw new ArgumentException("Object is not a Project");
        }
    }
}
