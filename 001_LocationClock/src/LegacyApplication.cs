using System.Runtime.Serialization;
using System.Xml;

namespace LocationClock
{
    /// <summary>
    /// The settings Xamarin.Forms saved for 1.37 (Application.Current.Properties), read from its
    /// PropertyStore.forms in the app's data folder so 1.40 can take them over. Empty when there
    /// is no such file.
    /// </summary>
    public class LegacyApplication
    {
        public IDictionary<string, object> Properties { get; private set; } = new Dictionary<string, object>();

        // The file is read each time Current is taken, so it always reflects the data folder.
        public static LegacyApplication Current
        {
            get { return new LegacyApplication(); }
        }

        public LegacyApplication()
        {
            string szFile = Path.Combine(FileSystem.AppDataDirectory, "PropertyStore.forms");
            if (!File.Exists(szFile))
                return;
            using (FileStream stream = File.OpenRead(szFile))
            {
                if (stream.Length == 0)
                    return;
                // Xamarin.Forms writes the dictionary as binary XML.
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    var dcs = new DataContractSerializer(typeof(Dictionary<string, object>));
                    Properties = (IDictionary<string, object>)dcs.ReadObject(reader);
                }
            }
        }
    }
}
