using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace LanleLia.Goldfish.Data
{
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    [XmlRoot(Namespace = "http://vendor.example/goldfish/update", IsNullable = false)]
    public class update
    {
        private updateInfo infoField;
        private updateStages stagesField;

        public updateInfo info
        {
            get { return infoField; }
            set { infoField = value; }
        }

        public updateStages stages
        {
            get { return stagesField; }
            set { stagesField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateInfo
    {
        private string instrumentTypeField;
        private string[] boardRevisionField;
        private updateInfoMinVersion[] minVersionField;
        private string maxVersionField;
        private string versionField;
        private string approvalField;
        private string releaseNotesField;
        private DateTime dateField;

        public string InstrumentType
        {
            get { return instrumentTypeField; }
            set { instrumentTypeField = value; }
        }

        [XmlElement("BoardRevision")]
        public string[] BoardRevision
        {
            get { return boardRevisionField; }
            set { boardRevisionField = value; }
        }

        [XmlElement("MinVersion")]
        public updateInfoMinVersion[] MinVersion
        {
            get { return minVersionField; }
            set { minVersionField = value; }
        }

        public string MaxVersion
        {
            get { return maxVersionField; }
            set { maxVersionField = value; }
        }

        public string Version
        {
            get { return versionField; }
            set { versionField = value; }
        }

        public string Approval
        {
            get { return approvalField; }
            set { approvalField = value; }
        }

        public string ReleaseNotes
        {
            get { return releaseNotesField; }
            set { releaseNotesField = value; }
        }

        public DateTime Date
        {
            get { return dateField; }
            set { dateField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateInfoMinVersion
    {
        private string targetField;
        private string valueField;

        [XmlAttribute]
        public string target
        {
            get { return targetField; }
            set { targetField = value; }
        }

        [XmlText]
        public string Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateStages
    {
        private object[] itemsField;
        private ItemsChoiceType[] itemsElementNameField;

        [XmlElement("command", typeof(updateStagesCommand))]
        [XmlElement("format", typeof(object))]
        [XmlElement("optimisefs", typeof(object))]
        [XmlElement("reboot", typeof(object))]
        [XmlElement("run", typeof(updateStagesRun))]
        [XmlElement("upload", typeof(updateStagesUpload))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items
        {
            get { return itemsField; }
            set { itemsField = value; }
        }

        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType[] ItemsElementName
        {
            get { return itemsElementNameField; }
            set { itemsElementNameField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateStagesCommand
    {
        private string labelField;
        private string messageField;
        private string responseField;
        private string valueField;

        [XmlAttribute]
        public string label
        {
            get { return labelField; }
            set { labelField = value; }
        }

        [XmlAttribute]
        public string message
        {
            get { return messageField; }
            set { messageField = value; }
        }

        [XmlAttribute]
        public string response
        {
            get { return responseField; }
            set { responseField = value; }
        }

        [XmlText]
        public string Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateStagesRun
    {
        private string labelField;
        private string messageField;
        private string argumentsField;
        private string valueField;

        [XmlAttribute]
        public string label
        {
            get { return labelField; }
            set { labelField = value; }
        }

        [XmlAttribute]
        public string message
        {
            get { return messageField; }
            set { messageField = value; }
        }

        [XmlAttribute]
        public string arguments
        {
            get { return argumentsField; }
            set { argumentsField = value; }
        }

        [XmlText]
        public string Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://vendor.example/goldfish/update")]
    public class updateStagesUpload
    {
        private string targetField;
        private string valueField;

        [XmlAttribute]
        public string target
        {
            get { return targetField; }
            set { targetField = value; }
        }

        [XmlText]
        public string Value
        {
            get { return valueField; }
            set { valueField = value; }
        }
    }
}
