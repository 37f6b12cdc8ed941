/*
 * Repairs the Windows service by running one elevated cmd.exe chain. The chain stops the service
 * and resets DNS on the drariZa-TUN* adapters before disabling them. It then deletes the service
 * and recreates it as auto-start, pointing at the resolved executable. It sets restart-on-failure
 * actions and finally starts the service. The returned result only says whether the elevated
 * process was launched, not whether the repair succeeded.
 */
using System.Diagnostics;
using System.IO;

namespace drariZa;

public static class ServiceRepairCommand
{
    public const string ServiceName = "drariZaService";

    public static async Task<ServiceRepairResult> RunAsync()
    {
        var exePath = ResolveServiceExePath();
        // The steps are joined with &, so each runs even if an earlier one fails; deleting a
        // stopped or missing service does not stop the chain. Failure actions restart after 5 s,
        // then 10 s, then do nothing. The failure count resets after 86400 s, and failureflag 1
        // also applies these actions to non-crash error stops. The escaped quotes pass sc a quoted
        // binPath, so paths with spaces work.
        var repairCommand = "sc.exe stop drariZaService & " +
                            "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | Where-Object { $_.Name -like 'drariZa-TUN*' } | ForEach-Object { Set-DnsClientServerAddress -InterfaceAlias $_.Name -ResetServerAddresses -ErrorAction SilentlyContinue; Disable-NetAdapter -Name $_.Name -Confirm:$false -ErrorAction SilentlyContinue }\" & " +
                            "sc.exe stop drariZaService & " +
                            "sc.exe delete drariZaService & " +
                            $"sc.exe create drariZaService binPath= \"\\\"{exePath}\\\"\" start= auto DisplayName= \"drariZa Service\" & " +
                            "sc.exe failure drariZaService reset= 86400 actions= restart/5000/restart/10000/none/60000 & " +
                            "sc.exe failureflag drariZaService 1 & " +
                            "sc.exe start drariZaService";

        try
        {
            // The runas verb triggers the UAC prompt and needs UseShellExecute. If the user
            // declines, Process.Start throws, and the catch below turns that into a message.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C " + repairCommand,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // The delay only gives the elevated process time to start. The chain is not awaited.
            await Task.Delay(1200);
            return new ServiceRepairResult
            {
                ElevatedRepairLaunched = true,
                Message = "Запущено восстановление службы с правами администратора."
            };
        }
        catch (Exception ex)
        {
            return new ServiceRepairResult
            {
                Message = "Не удалось запустить восстановление: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The Program Files install wins. Otherwise the path is the Service folder beside the running
    /// app, even if no file exists there.
    /// </summary>
    private static string ResolveServiceExePath()
    {
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "drariZa", "Service", "drariZa.Service.exe");
        if (File.Exists(installed))
        {
            return installed;
        }

        return Path.Combine(AppContext.BaseDirectory, "Service", "drariZa.Service.exe");
    }
}
