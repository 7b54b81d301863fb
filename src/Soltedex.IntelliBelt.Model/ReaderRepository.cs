/*
 * Defines the JSON shape of a reader command for System.Text.Json: a command with client and
 * terminal identifiers, two integer codes and a content string, nesting one parameter object that
 * holds a version string, a temperature value and a list of entries that each pair an ant number
 * with a read and a write power.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Soltedex.IntelliBelt.Model
{
    public class ReaderCommand
    {
        /// <summary>
        /// A new command always starts with an empty parameter object, so callers can fill settings
        /// without a null check; a JSON "readerParam": null still replaces it with null.
        /// </summary>
        public ReaderCommand()
        {
            paramInfo = new ReaderParamInfo();
        }

        [JsonPropertyName("clientId")]
        public string clientId { get; set; }
        [JsonPropertyName("terminalAddr")]
        public string terminalAddr { get; set; }
        [JsonPropertyName("identCode")]
        public int identCode { get; set; }
        [JsonPropertyName("objType")]
        public int objType { get; set; }
        [JsonPropertyName("content")]
        public string content { get; set; }
        /// <summary>
        /// Exposed in C# as paramInfo but read and written under the JSON key "readerParam", so
        /// renaming the property leaves the wire format unchanged.
        /// </summary>
        [JsonPropertyName("readerParam")]
        public ReaderParamInfo paramInfo { get; set; }
    }

    public class ReaderParamInfo
    {
        [JsonPropertyName("readerVersion")]
        public string readerVersion { get; set; }

        [JsonPropertyName("readerTemp")]
        public int readerTemp { get; set; }

        [JsonPropertyName("antPowers")]
        public List<AntPowerInfo> antPowers { get; set; } = new List<AntPowerInfo>();
    }

    public class AntPowerInfo
    {
        [JsonPropertyName("ant")]
        public int ant { get; set; }

        [JsonPropertyName("readPower")]
        public int readPower { get; set; }

        [JsonPropertyName("writePower")]
        public int writePower { get; set; }
    }
}
