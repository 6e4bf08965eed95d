namespace GarroZo.ClimateXml.IxriLix {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class server {
        
        private serverCameras camerasField;
        
        private serverDevices devicesField;
        
        private serverAlarms alarmsField;
        
        private serverEvents eventsField;
        
        private serverOutlets outletsField;
        
        private string hostField;
        
        private string addressField;
        
        private string addressbackupField;
        
        private string nameField;
        
        private string versionField;
        
        private string pversionField;
        
        private string macaddressField;
        
        private string datetimeField;
        
        private string companyField;
        
        private string companyurlField;
        
        private string supportemailField;
        
        private string supportphoneField;
        
        private string consoleidField;
        
        private string buzzerField;
        
        private string tempunitField;
        
        private string configField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public serverCameras cameras {
            get {
                return this.camerasField;
            }
            set {
                this.camerasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public serverDevices devices {
            get {
                return this.devicesField;
            }
            set {
                this.devicesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public serverAlarms alarms {
            get {
                return this.alarmsField;
            }
            set {
                this.alarmsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public serverEvents events {
            get {
                return this.eventsField;
            }
            set {
                this.eventsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public serverOutlets outlets {
            get {
                return this.outletsField;
            }
            set {
                this.outletsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string host {
            get {
                return this.hostField;
            }
            set {
                this.hostField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string address {
            get {
                return this.addressField;
            }
            set {
                this.addressField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("address-backup")]
        public string addressbackup {
            get {
                return this.addressbackupField;
            }
            set {
                this.addressbackupField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string pversion {
            get {
                return this.pversionField;
            }
            set {
                this.pversionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("mac-address")]
        public string macaddress {
            get {
                return this.macaddressField;
            }
            set {
                this.macaddressField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string datetime {
            get {
                return this.datetimeField;
            }
            set {
                this.datetimeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string company {
            get {
                return this.companyField;
            }
            set {
                this.companyField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("company-url")]
        public string companyurl {
            get {
                return this.companyurlField;
            }
            set {
                this.companyurlField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("support-email")]
        public string supportemail {
            get {
                return this.supportemailField;
            }
            set {
                this.supportemailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("support-phone")]
        public string supportphone {
            get {
                return this.supportphoneField;
            }
            set {
                this.supportphoneField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("console-id")]
        public string consoleid {
            get {
                return this.consoleidField;
            }
            set {
                this.consoleidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string buzzer {
            get {
                return this.buzzerField;
            }
            set {
                this.buzzerField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tempunit {
            get {
                return this.tempunitField;
            }
            set {
                this.tempunitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string config {
            get {
                return this.configField;
            }
            set {
                this.configField = value;
            }
        }
    }
}
