/*
 * Holds a looked-up IP, country code, name and city, and builds display labels from them.
 */
using System.Web.Script.Serialization;

namespace OvpnKlient
{
    internal class GeoInfo
    {
        public string Ip = "", Code = "", Name = "", City = "";
        /// <summary>
        /// The localised name, or the code when that is empty; on Linux a flag prefix is added, and
        /// on Windows a two-letter code suffix such as " (DE)".
        /// </summary>
        public string Label
        {
            get
            {
                string n = Geo.LocalName(Code, Name);
                if (n.Length == 0) n = Code;
                string f = Platform.Linux ? Geo.Flag(Code) : ""; // Windows: Segoe UI Emoji — bos
                return (f.Length > 0 ? f + " " : "") + n
                       + (Platform.Linux || Code.Length != 2 ? "" : " (" + Code + ")");
            }
        }
        /// <summary>
        /// Adds " · City" only when a city is known.
        /// </summary>
        public string LabelWithCity { get { return Label + (City.Length > 0 ? " · " + City : ""); } }
    }
}
