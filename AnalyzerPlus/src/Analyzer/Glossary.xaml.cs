/*
 * Shows a searchable list of glossary terms, each with its text. The constructor reads a
 * culture-specific XML file beside the executable, or a default file if any part of that first
 * load throws. Each child element's Name attribute becomes both a list entry and a dictionary key,
 * with the element's inner text as its value. Selecting a term shows its text from the dictionary,
 * and typing in the search box rebuilds the list from the dictionary keys.
 */
using LanleLia.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Analyzer
{
    public partial class Glossary : Window
    {
        private Dictionary<string, string> dictGlossaryData = new Dictionary<string, string>();

        public Glossary()
        {
            InitializeComponent();
            XmlDocument doc = new XmlDocument();
            try
            {
                // Appending "\..\" to the assembly's file path resolves to the folder containing
                // the assembly, so the reports folder sits beside it.
                doc.Load(System.Reflection.Assembly.GetExecutingAssembly().Location + "\\..\\reports\\glossary\\glossary." + LanleLia.Squid.Languages.Language.Culture + ".xml");
                foreach (XmlNode item in doc.DocumentElement.ChildNodes)
                {
                    string key = item.Attributes["Name"].Value;
                    lstItems.Items.Add(key);
                    dictGlossaryData.Add(key, item.InnerText);
                }
            }
            catch (Exception)//Catch file not found exception, set file to default.
            {
                // The fallback runs after any exception, including a missing Name attribute, not
                // only a missing file.
                doc.Load(System.Reflection.Assembly.GetExecutingAssembly().Location + "\\..\\reports\\glossary\\glossary.xml");
                foreach (XmlNode item in doc.DocumentElement.ChildNodes)
                {
                    string key = item.Attributes["Name"].Value;
                    lstItems.Items.Add(key);
                    dictGlossaryData.Add(key, item.InnerText);
                }
            }
        }

        private void lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstItems.SelectedItem != null)
            {
                txtContentTitle.Text = lstItems.SelectedItem.ToString();
                txtContent.Text = "";
                // The title holds the selected item's text, so the lookup uses a key added in the
                // constructor.
                txtContent.Text = dictGlossaryData[txtContentTitle.Text];
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchKeyword = txtSearch.Text;
            // Case-insensitive substring match; an empty search text matches every key and
            // restores the full list.
            var goodItems = dictGlossaryData.Keys.ToList().FindAll(s => s.IndexOf(searchKeyword, StringComparison.OrdinalIgnoreCase) >= 0);
            // Clearing the items drops the selection, which raises SelectionChanged with a null
            // item that the null check there ignores.
            lstItems.Items.Clear();
            foreach (string item in goodItems)
            {
                lstItems.Items.Add(item);
            }
        }
    }
}
