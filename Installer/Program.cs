/*
 * Installs a launcher for the current Windows user by extracting a zip embedded in this executable
 * into a folder under local application data. It then creates Start Menu and desktop shortcuts and
 * writes an uninstall script into that folder. Main picks install or a short uninstall notice, and
 * any exception from either path is shown in an error box instead of escaping. Install asks for
 * consent and checks that no launcher process is running before it touches any files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
static class Program
{
    const string Product = "Cyberex Launcher Cataclismo 4.3.4";
    const string FileName = "CyberexLauncher.exe";
    static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyberexLauncher");

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // The flag is matched ignoring case, so "--UNINSTALL" also works. Any other arguments
            // are ignored and installation runs.
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) Uninstall();
            else Install();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo completar la operación:\n" + ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Install()
    {
        if (MessageBox.Show("Instalar " + Product + " para este usuario de Windows?\n\nUbicación: " + Target + "\n\nNo se instala el cliente de WoW; el launcher permitirá descargarlo.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The process name is given without ".exe". A running launcher keeps its executable open,
        // so overwriting it partway through extraction could fail.
        if (Process.GetProcessesByName("CyberexLauncher").Length > 0) { MessageBox.Show("Cierra Cyberex Launcher antes de instalar o actualizar.", Product, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Directory.CreateDirectory(Target);
        // The resource name must match the name the payload was embedded under. A null stream
        // means it is absent and throws, and Main reports the error.
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyberexPayload") ?? throw new InvalidOperationException("Falta el contenido del launcher en el instalador.");
        // The trailing separator stops a sibling folder such as "CyberexLauncher2" from passing
        // the StartsWith check.
        using var zip=new ZipArchive(stream); var root=Path.GetFullPath(Target+Path.DirectorySeparatorChar);
        // Entries with an empty Name are folder entries and are skipped; each file's parent folder
        // is created instead. GetFullPath collapses "..", so an entry such as "../x.dll" resolves
        // outside root and throws. Files extracted before it stay on disk. Overwriting lets a
        // reinstall replace older files.
        foreach(var e in zip.Entries) if (!string.IsNullOrEmpty(e.Name)) { var normalized=e.FullName.Replace('/',Path.DirectorySeparatorChar); var dest=Path.GetFullPath(Path.Combine(Target,normalized)); if(!dest.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta inválida en el paquete: "+e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(dest)!); e.ExtractToFile(dest,true); }
        // The package must hold the launcher at its root. It is checked after extraction so that
        // no shortcut is created for a missing file.
        var launcher=Path.Combine(Target,FileName); if(!File.Exists(launcher)) throw new FileNotFoundException("No se incluyó el ejecutable publicado",launcher);
        MakeShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs","Cyberex Launcher.lnk"),launcher,Target,"Jugar Cataclismo 4.3.4");
        MakeShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Cyberex Launcher.lnk"),launcher,Target,"Cyberex Cataclismo 4.3.4");
        // The script rebuilds the path from LOCALAPPDATA and uses the same shortcut names as the
        // two calls above, so it must change with them. It removes only the install folder and
        // shortcuts. It first leaves the folder, which cmd and PowerShell would otherwise hold as
        // their working directory, and (goto) ends the batch before PowerShell deletes it, so the
        // rest of that line, pause included, still runs.
        File.WriteAllText(Path.Combine(Target,"Desinstalar_Cyberex.cmd"),"@echo off\r\ncd /d \"%TEMP%\"\r\n(goto) 2>nul & powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"$ErrorActionPreference='Stop';$path=Join-Path $env:LOCALAPPDATA 'Programs\\CyberexLauncher';if(Get-Process -Name 'CyberexLauncher' -ErrorAction SilentlyContinue){Write-Host 'Cierra primero Cyberex Launcher'; pause; exit};$a=Join-Path ([Environment]::GetFolderPath('StartMenu')) 'Programs\\Cyberex Launcher.lnk';$b=Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Cyberex Launcher.lnk';Remove-Item -LiteralPath $a,$b -Force -ErrorAction SilentlyContinue;Remove-Item -LiteralPath $path -Recurse -Force;Write-Host 'Desinstalado; los datos del juego no se eliminan.'\" & pause\r\n");
        MessageBox.Show("Instalación completada.\n\nSe creó el acceso directo en el escritorio.\n\nPara desinstalar, usa Desinstalar_Cyberex.cmd dentro de la carpeta de instalación.",Product,MessageBoxButtons.OK,MessageBoxIcon.Information);
    }

    // Crea un .lnk mediante WScript.Shell.
    static void MakeShortcut(string link, string exe, string working, string description)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("No se puede crear un acceso directo en Windows.");
        // Late binding through the ProgID avoids any compile-time interop reference to the Windows
        // Script Host.
        object shell = Activator.CreateInstance(shellType)!;
        // CreateShortcut only builds the shortcut object in memory; nothing is written to disk
        // until Save.
        dynamic shortcut = shellType.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { link });
        shortcut.TargetPath = exe;
        shortcut.WorkingDirectory = working;
        shortcut.Description = description;
        // ",0" selects the first icon embedded in the executable.
        shortcut.IconLocation = exe + ",0";
        shortcut.Save();
        // Releases both COM objects right away rather than leaving them for garbage collection.
        if (Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
        if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
    }

    static void Uninstall()
    {
        // Nothing is removed here; only the generated script deletes files.
        MessageBox.Show("Para desinstalar ejecuta Desinstalar_Cyberex.cmd desde:\n"+Target,Product,MessageBoxButtons.OK,MessageBoxIcon.Information);
    }
}
