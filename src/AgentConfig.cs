using System;
using System.IO;
using System.Web.Script.Serialization;

namespace CentralSuporte
{
    internal sealed class AgentConfig
    {
        public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalnoRo");

        public string ServerUrl { get; set; }
        public string AgentToken { get; set; }

        public static AgentConfig Load()
        {
            return new JavaScriptSerializer().Deserialize<AgentConfig>(File.ReadAllText(Path.Combine(DataDirectory, "config.json")));
        }
    }
}
