using Microsoft.Extensions.Options;

namespace Soltedex.IntelliBelt.Config
{
    /// <summary>
    /// Settings object that doubles as its own options wrapper.
    /// </summary>
    public class AppConfig : IOptions<AppConfig>
    {
        public string logPath { get; set; }
        public string terminalCode { get; set; }
        public int listernTcpPort { get; set; }
        public int listernWebSocketPort { get; set; }
        /// <summary>
        /// Returns itself, so one AppConfig instance serves directly wherever
        /// IOptions&lt;AppConfig&gt; is injected.
        /// </summary>
        public AppConfig Value => this;
    } // End of the class AppConfig

} // End of the namespace Soltedex.IntelliBelt.Config
