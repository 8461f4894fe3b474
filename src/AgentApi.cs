using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CentralSuporte
{
    internal sealed class AgentApi : IDisposable
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public AgentApi()
        {
            _client.BaseAddress = new Uri(AgentConfig.Load().ServerUrl);
        }

        public Task HeartbeatAsync(string token, MachineInfo machine)
        {
            return PostAsync("agente/heartbeat", token, machine, new Dictionary<string, object>());
        }

        public Task<Dictionary<string, object>> PollAsync(string token, MachineInfo machine)
        {
            return PostAsync("agente/comando", token, machine, new Dictionary<string, object>());
        }

        public Task CompleteAsync(string token, MachineInfo machine, long id, bool success, string message)
        {
            return PostAsync("agente/conclusao", token, machine, new Dictionary<string, object> { { "id", id }, { "sucesso", success }, { "mensagem", message } });
        }

        public async Task DownloadUpdateAsync(string url, string path, string sha256)
        {
            byte[] content = await _client.GetByteArrayAsync(url);
            using (SHA256 hasher = SHA256.Create())
            {
                string hash = BitConverter.ToString(hasher.ComputeHash(content)).Replace("-", "");
                if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 do arquivo não confere.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        public static string Text(Dictionary<string, object> values, string key, string fallback)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
        }

        private async Task<Dictionary<string, object>> PostAsync(string path, string token, MachineInfo machine, Dictionary<string, object> body)
        {
            body["token"] = token;
            body["maquina"] = machine;
            using (StringContent content = new StringContent(_serializer.Serialize(body), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _client.PostAsync(path, content))
            {
                response.EnsureSuccessStatusCode();
                return _serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
