using System.Xml.Serialization;

namespace LanleLia.AutoUpdate
{
    /// <summary>
    /// Shares the root element name "update" with UpdateInstallInfo, so either type can read the
    /// same root; the type given to XmlSerializer decides which children are picked up.
    /// </summary>
    [XmlRoot("update")]
    public class UpdateInfo
    {
        /// <summary>
        /// The files in this update package
        /// </summary>
        [XmlElement("file")]
        public UpdateFile[] files = null;
    }

    /// <summary>
    /// Fields without an XmlElement attribute map to child elements of the same name, e.g.
    /// &lt;fromVersion&gt;.
    /// </summary>
    public class UpdateFile
    {
        /// <summary>
        /// The name of the file
        /// </summary>
        public string name;

        /// <summary>
        /// The version that this update is applied to.
        /// </summary>
        public string fromVersion;

        /// <summary>
        /// The version of the file after the update has been applied.
        /// </summary>
        public string toVersion;

        /// <summary>
        /// The file actions contained in the update process to be applied for each update file 
        /// </summary>
        public UpdateFileActions actions = null;
    }

    /// <summary>
    /// Each array maps to repeated sibling elements with no wrapper, e.g. several &lt;add&gt;
    /// elements fill addFiles in document order.
    /// </summary>
    public class UpdateFileActions
    {
        /// <summary>
        /// The names of the files to add
        /// </summary>
        [XmlElement("add")]
        public string[] addFiles;

        /// <summary>
        /// The name of the file to delete
        /// </summary>
        [XmlElement("remove")]
        public string[] removeFiles;

        /// <summary>
        /// The name of the file to copy to "path" (if different from file name)
        /// </summary>
        [XmlElement("copy")]
        public string[] copyFiles;

        /// <summary>
        /// The name of the file to execute if any.
        /// </summary>
        [XmlElement("execute")]
        public string[] executeFiles;
    }

    [XmlRoot("update")]
    public class UpdateInstallInfo
    {
        /// <summary>
        /// The product to which this update applies.
        /// </summary>
        public string productName;

        /// <summary>
        /// The install path of the product.
        /// </summary>
        public string installPath;

        /// <summary>
        /// Files to remove.
        /// </summary>
        [XmlElement("remove")]
        public string[] removeFiles;
    }
}
