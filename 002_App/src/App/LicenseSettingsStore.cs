using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace App
{
    class LicenseSettingsStore
    {
        private const string filename = "LicenseSettings.xml";
        private const string rootname = "Settings";
        // Keys of the stored licence.
        public const string CustomerNameKey = "CustomerName";
        public const string LicenseKeyKey = "LicenseKey";
        public const string ActivationTokenKey = "ActivationToken";
        // "false" lets activation use the licensing service's own address; anything else keeps it on this machine.
        public const string UseLocalHostKey = "UseLocalHost";
        XmlDocument doc;
        readonly string fullFilename;
        readonly OpenFileDialog openConfigDialog = new OpenFileDialog();

        public LicenseSettingsStore()
        {
            fullFilename = Path.Combine(ProgramPreferences.EnsureConfigFolder(), filename);
            openConfigDialog.InitialDirectory = Path.GetFullPath(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Personal));
        }

        // load file
        public void Load()
        {
            // load the XML settings file
            // if it doesn't exist, that's okay.
            // if there's an error with the file that's okay too
            try
            {
                // load the XML document from the filename
                doc = new XmlDocument();
                // A missing or malformed file leaves the freshly created empty document in place
                // rather than throwing.
                doc.Load(fullFilename);
            }
            catch (System.Exception) { }

            // add the root name if it's not there
            if (doc.SelectSingleNode(@"/" + rootname) == null)
                doc.AppendChild(doc.CreateElement(rootname));
        }

        // browse for a license file and load it
        public bool ImportLicenseFile()
        {
            // browse for the file
            // try to load it
            try
            {
                // The document is replaced before the dialog opens. A cancel or failed load
                // therefore leaves an empty document with no Settings root.
                doc = new XmlDocument();

                openConfigDialog.Title = "Please select XML file containing License Key";
                openConfigDialog.Filter = "License files|*.xml|All|*.*";
                // This overrides the Personal folder set in the constructor for this dialog.
                openConfigDialog.InitialDirectory = "";

                DialogResult r = openConfigDialog.ShowDialog();
                if (r == DialogResult.Cancel)
                    return false;

                // attempt to load the path
                doc.Load(openConfigDialog.FileName);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("The following error was encountered while reading License file :\r\n\r\n"
                    + e.Message + "\r\n\r\nPlease make sure license is a properly formatted XML file"
                    + " containing the customer name and license key (should be 25 letters and numbers)."
                    + "\r\n\r\nAlternately, you can enter the customer name and key manually.");
                return false;
            }
        }

        public void Save()
        {
            // save the settings file
            try
            {
                string directoryname = Path.GetDirectoryName(fullFilename);
                if (Directory.Exists(directoryname) == false)
                    Directory.CreateDirectory(directoryname);
                // Save errors are shown to the user and never thrown to the caller.
                doc.Save(fullFilename);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\r\n\r\n" + e.Message + "\r\n\r\n"
                    + "while saving licensing information. Please contact admin@licensing.example");
            }
        }

        // convenience functions to process the XML

        // get the value of the specified XML tag
        public string GetSetting(string key)
        {
            // The key is spliced into the XPath, so it must be a plain element name. Only direct
            // children of the root are searched, and the first match wins.
            XmlNode n = doc.SelectSingleNode(@"/" + rootname + @"/" + key);
            if (n == null)
                return null;
            else
                return n.InnerText;
        }

        // set the value of the specified XML tag
        public void SetSetting(string key, string value)
        {
            XmlNode n = doc.SelectSingleNode(@"/" + rootname + @"/" + key);
            if (n != null)
                n.InnerText = value;
            else
            {
                // if the node is missing, create it
                n = doc.CreateNode(XmlNodeType.Element, key, "");
                n.InnerText = value;
                // This needs the root element that Load adds. On an empty document DocumentElement
                // is null.
                doc.DocumentElement.SelectSingleNode("/" + rootname).AppendChild(n);
            }
        }

        public bool UseLocalHost
        {
            // A missing key returns null, so a fresh file selects local host. The comparison is
            // case-sensitive, so "False" also selects it.
            get { return GetSetting(UseLocalHostKey) != "false"; }
        }

        // get the value of the specified XML tag
        public bool TryGetIntSetting(string key, ref int value)
        {
            // convert the string value to int
            string s = GetSetting(key);
            // The caller's value is left unchanged only here. When parsing fails, int.TryParse
            // sets it to 0, e.g. "abc" gives 0 and false.
            if (s == null)
                return false;
            return int.TryParse(s, out value);
        }
    }
}
