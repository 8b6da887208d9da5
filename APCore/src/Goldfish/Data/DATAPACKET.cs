namespace LanleLia.Goldfish.Data
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class DATAPACKET {
        
        private DATAPACKETMETADATA mETADATAField;

        private DATAPACKETROW[] rOWDATAField;

        private decimal versionField;

        public DATAPACKETMETADATA METADATA
        {
            get
            {
                return this.mETADATAField;
            }
            set
            {
                this.mETADATAField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("ROW", IsNullable=false)]
        public DATAPACKETROW[] ROWDATA
        {
            get
            {
                return this.rOWDATAField;
            }
            set
            {
                this.rOWDATAField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal Version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DATAPACKETMETADATA {

        private DATAPACKETMETADATAFIELD[] fIELDSField;

        private object pARAMSField;

        [System.Xml.Serialization.XmlArrayItemAttribute("FIELD", IsNullable = false)]
        public DATAPACKETMETADATAFIELD[] FIELDS
        {
            get
            {
                return this.fIELDSField;
            }
            set
            {
                this.fIELDSField = value;
            }
        }

        public object PARAMS
        {
            get
            {
                return this.pARAMSField;
            }
            set
            {
                this.pARAMSField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DATAPACKETMETADATAFIELD {
        
        private string attrnameField;

        private string fieldtypeField;

        private ushort wIDTHField;
        
        private bool wIDTHFieldSpecified;

        private string sUBTYPEField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string attrname
        {
            get
            {
                return this.attrnameField;
            }
            set
            {
                this.attrnameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fieldtype
        {
            get
            {
                return this.fieldtypeField;
            }
            set
            {
                this.fieldtypeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort WIDTH
        {
            get
            {
                return this.wIDTHField;
            }
            set
            {
                this.wIDTHField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WIDTHSpecified
        {
            get
            {
                return this.wIDTHFieldSpecified;
            }
            set
            {
                this.wIDTHFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string SUBTYPE
        {
            get
            {
                return this.sUBTYPEField;
            }
            set
            {
                this.sUBTYPEField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class DATAPACKETROW {
        
        private string read_orderField;

        private string badgeField;

        private float expField;
        
        private bool expFieldSpecified;

        private string peakField;

        private string overloadField;

        private string lowbattField;

        private string resetTimeField;

        private string runTimeField;

        private string measTimeField;

        private string readerRecalField;

        private string badgeRecalField;

        private string cal1TimeField;

        private string cal2TimeField;

        private string readerField;

        private float cal1_offsetField;

        private string hasTimeHistoryField;

        private string settingsField;

        private string measDateField;

        private string measTimeTimeField;

        private string max115ExceededField;

        private string dataCheckField;

        private string hasMK4DataField;

        private string notesField;

        private string doseField;

        private float leqField;
        
        private bool leqFieldSpecified;

        private float est_doseField;
        
        private bool est_doseFieldSpecified;

        private float selField;
        
        private bool selFieldSpecified;

        private float lepdField;
        
        private bool lepdFieldSpecified;

        private float peak_levelField;

        private string cursor1TimeField;

        private string cursor2TimeField;

        private string cursor1TimeStringField;

        private string cursor2TimeStringField;

        private string betweenCursorsStringField;

        private string outsideCursorsStringField;

        private string cursor1ValStringField;

        private string cursor2ValStringField;

        private string betweenCursorsDurationStringField;

        private string outsideCursorsDurationStringField;

        private string hasDualDataField;

        private string timeHistoryCh1Field;

        private string timeHistoryPeakField;

        private string timeHistoryCh2Field;

        private string peak135Field;

        private string peak137Field;

        private string peak140Field;

        private string settings2Field;

        private string is112ADataField;

        private string peakWtgField;

        private string activityXMLField;

        private float cal2_offsetField;

        private bool cal2_offsetFieldSpecified;

        private float lavgField;

        private bool lavgFieldSpecified;

        private float twaField;

        private bool twaFieldSpecified;

        private float est_dose5Field;

        private bool est_dose5FieldSpecified;

        private string dose5Field;

        private float leq2Field;

        private bool leq2FieldSpecified;

        private float sel2Field;

        private bool sel2FieldSpecified;

        private float lepd2Field;

        private bool lepd2FieldSpecified;

        private string dose2Field;

        private string est_dose2Field;
        
        private float exp2Field;
        
        private bool exp2FieldSpecified;

        private float est_Exp1Field;
        
        private bool est_Exp1FieldSpecified;

        private float est_Exp2Field;
        
        private bool est_Exp2FieldSpecified;

        private string badgeFirmwareField;

        private float lavg2Field;
        
        private bool lavg2FieldSpecified;

        private float twa2Field;
        
        private bool twa2FieldSpecified;

        private string dose52Field;

        private float est_dose52Field;
        
        private bool est_dose52FieldSpecified;

        private string max115TimeField;

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string read_order
        {
            get
            {
                return this.read_orderField;
            }
            set
            {
                this.read_orderField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string badge
        {
            get
            {
                return this.badgeField;
            }
            set
            {
                this.badgeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float exp
        {
            get
            {
                return this.expField;
            }
            set
            {
                this.expField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expSpecified
        {
            get
            {
                return this.expFieldSpecified;
            }
            set
            {
                this.expFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string peak
        {
            get
            {
                return this.peakField;
            }
            set
            {
                this.peakField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string overload
        {
            get
            {
                return this.overloadField;
            }
            set
            {
                this.overloadField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lowbatt
        {
            get
            {
                return this.lowbattField;
            }
            set
            {
                this.lowbattField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ResetTime
        {
            get
            {
                return this.resetTimeField;
            }
            set
            {
                this.resetTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string RunTime
        {
            get
            {
                return this.runTimeField;
            }
            set
            {
                this.runTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasTime
        {
            get
            {
                return this.measTimeField;
            }
            set
            {
                this.measTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ReaderRecal
        {
            get
            {
                return this.readerRecalField;
            }
            set
            {
                this.readerRecalField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string BadgeRecal
        {
            get
            {
                return this.badgeRecalField;
            }
            set
            {
                this.badgeRecalField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Cal1Time
        {
            get
            {
                return this.cal1TimeField;
            }
            set
            {
                this.cal1TimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Cal2Time
        {
            get
            {
                return this.cal2TimeField;
            }
            set
            {
                this.cal2TimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string reader
        {
            get
            {
                return this.readerField;
            }
            set
            {
                this.readerField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float cal1_offset
        {
            get
            {
                return this.cal1_offsetField;
            }
            set
            {
                this.cal1_offsetField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasTimeHistory
        {
            get
            {
                return this.hasTimeHistoryField;
            }
            set
            {
                this.hasTimeHistoryField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string settings
        {
            get
            {
                return this.settingsField;
            }
            set
            {
                this.settingsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasDate
        {
            get
            {
                return this.measDateField;
            }
            set
            {
                this.measDateField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasTimeTime
        {
            get
            {
                return this.measTimeTimeField;
            }
            set
            {
                this.measTimeTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string max115Exceeded
        {
            get
            {
                return this.max115ExceededField;
            }
            set
            {
                this.max115ExceededField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dataCheck
        {
            get
            {
                return this.dataCheckField;
            }
            set
            {
                this.dataCheckField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasMK4Data
        {
            get
            {
                return this.hasMK4DataField;
            }
            set
            {
                this.hasMK4DataField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string notes
        {
            get
            {
                return this.notesField;
            }
            set
            {
                this.notesField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string dose
        {
            get
            {
                return this.doseField;
            }
            set
            {
                this.doseField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float leq
        {
            get
            {
                return this.leqField;
            }
            set
            {
                this.leqField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool leqSpecified
        {
            get
            {
                return this.leqFieldSpecified;
            }
            set
            {
                this.leqFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose
        {
            get
            {
                return this.est_doseField;
            }
            set
            {
                this.est_doseField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_doseSpecified
        {
            get
            {
                return this.est_doseFieldSpecified;
            }
            set
            {
                this.est_doseFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float sel
        {
            get
            {
                return this.selField;
            }
            set
            {
                this.selField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool selSpecified
        {
            get
            {
                return this.selFieldSpecified;
            }
            set
            {
                this.selFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lepd
        {
            get
            {
                return this.lepdField;
            }
            set
            {
                this.lepdField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lepdSpecified
        {
            get
            {
                return this.lepdFieldSpecified;
            }
            set
            {
                this.lepdFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float peak_level
        {
            get
            {
                return this.peak_levelField;
            }
            set
            {
                this.peak_levelField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1Time
        {
            get
            {
                return this.cursor1TimeField;
            }
            set
            {
                this.cursor1TimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2Time
        {
            get
            {
                return this.cursor2TimeField;
            }
            set
            {
                this.cursor2TimeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1TimeString
        {
            get
            {
                return this.cursor1TimeStringField;
            }
            set
            {
                this.cursor1TimeStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2TimeString
        {
            get
            {
                return this.cursor2TimeStringField;
            }
            set
            {
                this.cursor2TimeStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string betweenCursorsString
        {
            get
            {
                return this.betweenCursorsStringField;
            }
            set
            {
                this.betweenCursorsStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string outsideCursorsString
        {
            get
            {
                return this.outsideCursorsStringField;
            }
            set
            {
                this.outsideCursorsStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1ValString
        {
            get
            {
                return this.cursor1ValStringField;
            }
            set
            {
                this.cursor1ValStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2ValString
        {
            get
            {
                return this.cursor2ValStringField;
            }
            set
            {
                this.cursor2ValStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string betweenCursorsDurationString
        {
            get
            {
                return this.betweenCursorsDurationStringField;
            }
            set
            {
                this.betweenCursorsDurationStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string outsideCursorsDurationString
        {
            get
            {
                return this.outsideCursorsDurationStringField;
            }
            set
            {
                this.outsideCursorsDurationStringField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasDualData
        {
            get
            {
                return this.hasDualDataField;
            }
            set
            {
                this.hasDualDataField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryCh1
        {
            get
            {
                return this.timeHistoryCh1Field;
            }
            set
            {
                this.timeHistoryCh1Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryPeak
        {
            get
            {
                return this.timeHistoryPeakField;
            }
            set
            {
                this.timeHistoryPeakField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryCh2
        {
            get
            {
                return this.timeHistoryCh2Field;
            }
            set
            {
                this.timeHistoryCh2Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string peak135
        {
            get
            {
                return this.peak135Field;
            }
            set
            {
                this.peak135Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string peak137
        {
            get
            {
                return this.peak137Field;
            }
            set
            {
                this.peak137Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string peak140
        {
            get
            {
                return this.peak140Field;
            }
            set
            {
                this.peak140Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string settings2
        {
            get
            {
                return this.settings2Field;
            }
            set
            {
                this.settings2Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string is112AData
        {
            get
            {
                return this.is112ADataField;
            }
            set
            {
                this.is112ADataField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string peakWtg
        {
            get
            {
                return this.peakWtgField;
            }
            set
            {
                this.peakWtgField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ActivityXML
        {
            get
            {
                return this.activityXMLField;
            }
            set
            {
                this.activityXMLField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float cal2_offset
        {
            get
            {
                return this.cal2_offsetField;
            }
            set
            {
                this.cal2_offsetField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool cal2_offsetSpecified
        {
            get
            {
                return this.cal2_offsetFieldSpecified;
            }
            set
            {
                this.cal2_offsetFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lavg
        {
            get
            {
                return this.lavgField;
            }
            set
            {
                this.lavgField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lavgSpecified
        {
            get
            {
                return this.lavgFieldSpecified;
            }
            set
            {
                this.lavgFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float twa
        {
            get
            {
                return this.twaField;
            }
            set
            {
                this.twaField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool twaSpecified
        {
            get
            {
                return this.twaFieldSpecified;
            }
            set
            {
                this.twaFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose5
        {
            get
            {
                return this.est_dose5Field;
            }
            set
            {
                this.est_dose5Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_dose5Specified
        {
            get
            {
                return this.est_dose5FieldSpecified;
            }
            set
            {
                this.est_dose5FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string dose5
        {
            get
            {
                return this.dose5Field;
            }
            set
            {
                this.dose5Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float leq2
        {
            get
            {
                return this.leq2Field;
            }
            set
            {
                this.leq2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool leq2Specified
        {
            get
            {
                return this.leq2FieldSpecified;
            }
            set
            {
                this.leq2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float sel2
        {
            get
            {
                return this.sel2Field;
            }
            set
            {
                this.sel2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sel2Specified
        {
            get
            {
                return this.sel2FieldSpecified;
            }
            set
            {
                this.sel2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lepd2
        {
            get
            {
                return this.lepd2Field;
            }
            set
            {
                this.lepd2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lepd2Specified
        {
            get
            {
                return this.lepd2FieldSpecified;
            }
            set
            {
                this.lepd2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string dose2
        {
            get
            {
                return this.dose2Field;
            }
            set
            {
                this.dose2Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string est_dose2
        {
            get
            {
                return this.est_dose2Field;
            }
            set
            {
                this.est_dose2Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float exp2
        {
            get
            {
                return this.exp2Field;
            }
            set
            {
                this.exp2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool exp2Specified
        {
            get
            {
                return this.exp2FieldSpecified;
            }
            set
            {
                this.exp2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_Exp1
        {
            get
            {
                return this.est_Exp1Field;
            }
            set
            {
                this.est_Exp1Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_Exp1Specified
        {
            get
            {
                return this.est_Exp1FieldSpecified;
            }
            set
            {
                this.est_Exp1FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_Exp2
        {
            get
            {
                return this.est_Exp2Field;
            }
            set
            {
                this.est_Exp2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_Exp2Specified
        {
            get
            {
                return this.est_Exp2FieldSpecified;
            }
            set
            {
                this.est_Exp2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string badgeFirmware
        {
            get
            {
                return this.badgeFirmwareField;
            }
            set
            {
                this.badgeFirmwareField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lavg2
        {
            get
            {
                return this.lavg2Field;
            }
            set
            {
                this.lavg2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lavg2Specified
        {
            get
            {
                return this.lavg2FieldSpecified;
            }
            set
            {
                this.lavg2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float twa2
        {
            get
            {
                return this.twa2Field;
            }
            set
            {
                this.twa2Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool twa2Specified
        {
            get
            {
                return this.twa2FieldSpecified;
            }
            set
            {
                this.twa2FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string dose52
        {
            get
            {
                return this.dose52Field;
            }
            set
            {
                this.dose52Field = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose52
        {
            get
            {
                return this.est_dose52Field;
            }
            set
            {
                this.est_dose52Field = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_dose52Specified
        {
            get
            {
                return this.est_dose52FieldSpecified;
            }
            set
            {
                this.est_dose52FieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string max115Time
        {
            get
            {
                return this.max115TimeField;
            }
            set
            {
                this.max115TimeField = value;
            }
        }
    }

}
