/*
 * Keeps one form's string key/value state in a shared XML file, formstate.xml under the given
 * directory. The root of that file holds one child element per form name, and each of those holds
 * one element per key. Callers edit the live State dictionary. Load merges saved values from the
 * form's element into it, and Save rewrites that element wholesale from the dictionary, creating
 * the file with an empty FormState root when it is missing. Both give up quietly on IO, access and
 * XML errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
namespace LanleLia.Squid.Extra {
    public class FormStateStore {
        
        private const string FORMSTATE_FILE = "formstate.xml";
        
        private string formName;
        
        private string fullPath;
        
        private System.Collections.Generic.Dictionary<string, string> currentState;
        
        public FormStateStore(string formName, string storePath) {
            this.formName = formName;
            this.fullPath = System.IO.Path.Combine(storePath, FORMSTATE_FILE);
            this.currentState = new System.Collections.Generic.Dictionary<string, string>();
        }
        
        /// <summary>
        /// Returns the dictionary itself, so changes made through it are what Save writes.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> State {
            get {
                return this.currentState;
            }
        }
        
        public void Load() {
            // Handle exceptions (e.g. permissions, IO, XML)
            try {
                // skip reading if there is no existing file
                if (System.IO.File.Exists(fullPath)) {
                    XmlDocument stateFile = new XmlDocument();
                    stateFile.XmlResolver = null;
                    stateFile.Load(fullPath);
                    XmlNode docElement = stateFile.DocumentElement;
                    // find correct form
                    foreach (XmlNode form in docElement.ChildNodes) {
                        // Nothing is cleared first, so keys in State but absent from the file are
                        // kept; if several elements carry the form name, later ones overwrite
                        // earlier values.
                        if ((form.Name == this.formName)) {
                            foreach (XmlNode node in form.ChildNodes) {
                                // Keys were stored with EncodeName, so decoding restores
                                // characters that are not legal in element names, such as spaces.
                                // A stored value replaces any value already held in State under
                                // the same key.
                                currentState[XmlConvert.DecodeName(node.Name)] = node.InnerText;
                            }
                        }
                    }
                }
            }
            catch (System.IO.IOException) {
            }
            catch (System.UnauthorizedAccessException) {
            }
            catch (XmlException) {
            }
        }
        
        public void Save() {
            // Handle exceptions (e.g. permissions, IO, XML)
            try {
                // create file if it doesn't exist
                if (!File.Exists(fullPath)) {
                    XmlTextWriter xWrite = new XmlTextWriter(fullPath, encoding: Encoding.UTF8);
                    xWrite.WriteStartDocument();
                    xWrite.WriteStartElement("FormState");
                    xWrite.WriteEndElement();
                    xWrite.WriteEndDocument();
                    xWrite.Close();
                }
                // read state file
                XmlDocument stateFile = new XmlDocument();
                stateFile.XmlResolver = null;
                stateFile.Load(fullPath);
                XmlNode docElement = stateFile.DocumentElement;
                // Every element carrying the form name is rewritten, and a new one is appended
                // only when none matched.
                bool done = false;
                // find correct form
                foreach (XmlNode form in docElement.ChildNodes) {
                    if (form.Name == this.formName) {
                        done = true;
                        SaveNode(form, stateFile);
                    }
                }
                // add if new
                if (!done) {
                    // Unlike the keys, the form name is used as the element name without encoding,
                    // so it must itself be a legal XML name.
                    XmlNode newformnode = stateFile.CreateNode(XmlNodeType.Element, this.formName, "");
                    SaveNode(newformnode, stateFile);
                    docElement.AppendChild(newformnode);
                }
                // write updated state file
                stateFile.Save(fullPath);
            }
            catch (System.IO.IOException) {
            }
            catch (System.UnauthorizedAccessException) {
            }
            catch (System.Xml.XmlException) {
            }
        }
        
        private void SaveNode(XmlNode form, XmlDocument doc) {
            // RemoveAll drops the element's children and attributes, so a key removed from State
            // disappears from the file on Save.
            form.RemoveAll();
            foreach (KeyValuePair<string, string> item in currentState) {
                // EncodeName escapes characters not allowed in element names, e.g. the key "Window
                // Left" is written as Window_x0020_Left, which Load decodes back.
                XmlNode newnode = doc.CreateNode(XmlNodeType.Element, XmlConvert.EncodeName(item.Key), "");
                newnode.InnerText = item.Value;
                form.AppendChild(newnode);
            }
        }
    }
}
