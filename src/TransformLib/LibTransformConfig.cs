using System.IO;
using System.Xml;

namespace TransformLib {
    /// <summary>
    /// The logged-on user's settings, in "BRIVERIA Flip\setting.xml" under the user's application
    /// data folder.
    /// </summary>
    public class LibTransformConfig {
        public bool ShowToast = true;

        /// <summary>
        /// A missing or empty file keeps the defaults; otherwise it reads as
        /// &lt;Setting&gt;&lt;ShowToast&gt;false&lt;/ShowToast&gt;&lt;/Setting&gt;.
        /// </summary>
        public void LoadFromFile(string folder) {
            string path = Path.Combine(folder, "BRIVERIA Flip", "setting.xml");
            if (!File.Exists(path) || new FileInfo(path).Length == 0) {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode node = doc.SelectSingleNode("/Setting/ShowToast");
            if (node != null) {
                this.ShowToast = bool.Parse(node.InnerText.Trim());
            }
        }
    }
}
