using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Names the element each item of <see cref="updateStages.Items"/> was read from (or is written as).
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "http://vendor.example/goldfish/update", IncludeInSchema = false)]
    public enum ItemsChoiceType
    {
        command,
        format,
        [XmlEnum("optimisefs")]
        optimize,
        reboot,
        run,
        upload,
    }
}
