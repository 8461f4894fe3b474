using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CentralSuporte;

namespace TalnoRo
{
    internal sealed class AgentService : ServiceBase
    {
        private Timer _timer;
        private int _running;
        private DateTime _lastHeartbeat = DateTime.MinValue;

        public AgentService()
        {
            ServiceName = "TalnoRoe";
            CanStop = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            _timer = new Timer(delegate { RunCycle(); }, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        protected override void OnStop()
        {
            if (_timer != null) _timer.Dispose();
        }

        private async void RunCycle()
        {
            // The timer fires every 10 seconds whether or not the previous cycle has finished, so
            // this flag lets only one cycle run at a time and skips ticks that overlap it.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            // This is async void because it is a timer callback, so every exception must be caught
            // here or it would escape the callback.
            try { await RunCycleAsync(); }
            catch (Exception ex) { Log("Falha no ciclo: " + ex.Message); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        private async Task RunCycleAsync()
        {
            AgentConfig config = AgentConfig.Load();
            MachineInfo machine = MachineInfo.Collect();
            using (AgentApi api = new AgentApi())
            {
                // _lastHeartbeat starts at MinValue, so the first cycle always sends a heartbeat.
                // After that one goes out at most every 5 minutes. A failed heartbeat throws
                // before the timestamp is updated, so the next cycle tries again.
                if (DateTime.UtcNow - _lastHeartbeat > TimeSpan.FromMinutes(5))
                {
                    await api.HeartbeatAsync(config.AgentToken, machine);
                    _lastHeartbeat = DateTime.UtcNow;
                }

                Dictionary<string, object> response = await api.PollAsync(config.AgentToken, machine);
                object commandValue;
                Dictionary<string, object> command = response.TryGetValue("comando", out commandValue) ? commandValue as Dictionary<string, object> : null;
                if (command == null) return;
                long id = command.ContainsKey("id") ? Convert.ToInt64(command["id"]) : 0;
                string action = AgentApi.Text(command, "acao", "");
                // A command without a positive id is dropped without any completion report,
                // because there would be no id to report against.
                if (id <= 0) return;
                if (action == "REINICIAR_REMOTO")
                {
                    await ExecutePowerCommand(api, config, machine, id, true);
                }
                else if (action == "DESLIGAR_REMOTO")
                {
                    await ExecutePowerCommand(api, config, machine, id, false);
                }
                else if (action == "RENOMEAR_REMOTO")
                {
                    await ExecuteRenameCommand(api, config, machine, id, command);
                }
                else if (action == "ATUALIZAR_AGENTE")
                {
                    await ExecuteUpdateCommand(api, config, machine, id, command);
                }
                else
                {
                    await api.CompleteAsync(config.AgentToken, machine, id, false, "Comando não reconhecido pelo agente.");
                }
            }
        }

        private static async Task ExecuteUpdateCommand(AgentApi api, AgentConfig config, MachineInfo machine, long id, Dictionary<string, object> command)
        {
            object parameterValue;
            Dictionary<string, object> parameters = command.TryGetValue("parametros", out parameterValue) ? parameterValue as Dictionary<string, object> : null;
            string version = AgentApi.Text(parameters, "versao", "").Trim();
            string url = AgentApi.Text(parameters, "url", "").Trim();
            string expectedHash = AgentApi.Text(parameters, "sha256", "").Trim();
            // The version becomes part of the file name, so only letters, digits, dot, underscore
            // and hyphen are allowed, 1 to 40 characters.
            if (!Regex.IsMatch(version, @"^[0-9A-Za-z._-]{1,40}$"))
            {
                await api.CompleteAsync(config.AgentToken, machine, id, false, "Versão de destino inválida.");
                return;
            }
            try
            {
                string updatesDirectory = Path.Combine(AgentConfig.DataDirectory, "updates");
                string downloaded = Path.Combine(updatesDirectory, "AgenteSYSATRO-" + version + ".exe");
                await api.DownloadUpdateAsync(url, downloaded, expectedHash);
                // Success is reported before the downloaded file is started. If Process.Start then
                // throws, the catch sends a second, failing completion for the same id.
                await api.CompleteAsync(config.AgentToken, machine, id, true, "Versão " + version + " baixada e validada. Reiniciando o serviço.");
                string currentPath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo
                {
                    FileName = downloaded,
                    Arguments = "--apply-update \"" + currentPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                await api.CompleteAsync(config.AgentToken, machine, id, false, "Falha ao preparar a atualização: " + ex.Message);
            }
        }

        private static async Task ExecuteRenameCommand(AgentApi api, AgentConfig config, MachineInfo machine, long id, Dictionary<string, object> command)
        {
            object parameterValue;
            Dictionary<string, object> parameters = command.TryGetValue("parametros", out parameterValue) ? parameterValue as Dictionary<string, object> : null;
            // The name is uppercased first so the pattern only needs A-Z. The name must be 1 to 15
            // characters, must not be all digits, and must not start or end with a hyphen. For
            // example, "pc-01" becomes "PC-01" and passes, while "123" and "-PC" are refused. No
            // quote can get through, so the name cannot break out of the single-quoted PowerShell
            // literal.
            string newName = AgentApi.Text(parameters, "nome", "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(newName, @"^(?![0-9]+$)(?!-)[A-Z0-9-]{1,15}(?<!-)$"))
            {
                await api.CompleteAsync(config.AgentToken, machine, id, false, "Nome de computador inválido.");
                return;
            }
            Process renameProcess = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Rename-Computer -NewName '" + newName + "' -Force -ErrorAction Stop\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (renameProcess == null)
            {
                await api.CompleteAsync(config.AgentToken, machine, id, false, "Não foi possível iniciar a renomeação.");
                return;
            }
            // This waits without a timeout. Until the wait returns, the running flag stays set and
            // later timer ticks skip their cycle.
            renameProcess.WaitForExit();
            int exitCode = renameProcess.ExitCode;
            renameProcess.Dispose();
            if (exitCode != 0)
            {
                await api.CompleteAsync(config.AgentToken, machine, id, false, "O Windows recusou a alteração do nome.");
                return;
            }
            // The result is reported before the reboot, because "/t 0" restarts at once and
            // nothing could be reported afterwards.
            await api.CompleteAsync(config.AgentToken, machine, id, true, "Nome alterado para " + newName + ". Aguardando o retorno após reinício.");
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/r /f /t 0",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        private static async Task ExecutePowerCommand(AgentApi api, AgentConfig config, MachineInfo machine, long id, bool restart)
        {
            string friendlyAction = restart ? "Reinício" : "Desligamento";
            // Completion is sent first because the forced shutdown ends this process immediately.
            await api.CompleteAsync(config.AgentToken, machine, id, true, friendlyAction + " forçado aceito pelo serviço. Execução imediata.");
            string shutdownSwitch = restart ? "/r" : "/s";
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = shutdownSwitch + " /f /t 0",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        private static void Log(string message)
        {
            // Log is called from the cycle's catch block, so any failure while writing is
            // swallowed rather than thrown out of the async void callback.
            try
            {
                Directory.CreateDirectory(AgentConfig.DataDirectory);
                File.AppendAllText(Path.Combine(AgentConfig.DataDirectory, "agent.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
