using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WoWLauncher
{
    /// <summary>
    /// Escribe el correo y la contraseña en la pantalla de acceso del cliente recién abierto.
    /// </summary>
    internal static class CyberexBfaAutoLogin
    {
        /// <summary>
        /// Process names of the client executables the launcher can start, without ".exe".
        /// </summary>
        private static readonly string[] WowProcessNames =
        {
            "Wow", "Wow-32", "Wow-64", "WowB", "Wow-64_Patched", "Wow_Patched", "WoW Cyberex", "World of Warcraft"
        };

        private static IEnumerable<Process> GetWowProcesses() => WowProcessNames.SelectMany(Process.GetProcessesByName);

        public static HashSet<int> CaptureExistingWowPids() => GetWowProcesses().Select(p => p.Id).ToHashSet();

        /// <summary>
        /// Waits up to 90 seconds for a client process that was not running before the launch to
        /// show its main window, then gives its login screen a few seconds before typing. Callers
        /// do not await it, so every failure is logged here instead of thrown.
        /// </summary>
        public static async Task RunExplicitAfterLaunchAsync(HashSet<int> existingPids, string password, string email)
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000);
                    Process? client = GetWowProcesses().FirstOrDefault(p => !existingPids.Contains(p.Id) && p.MainWindowHandle != IntPtr.Zero);
                    if (client == null) continue;

                    await Task.Delay(4000);
                    CyberexBfaRuntime.ShowWindow(client.MainWindowHandle, CyberexBfaRuntime.SW_RESTORE);
                    CyberexBfaRuntime.SetForegroundWindow(client.MainWindowHandle);
                    SendKeys.SendWait(CyberexBfaRuntime.EscapeSendKeys(email) + "{TAB}" + CyberexBfaRuntime.EscapeSendKeys(password) + "{ENTER}");
                    return;
                }
                CyberexBfaRuntime.Log("AutoLogin: no apareció la ventana del cliente.");
            }
            catch (Exception ex)
            {
                CyberexBfaRuntime.Log("AutoLogin ERROR: " + ex);
            }
        }
    }
}
