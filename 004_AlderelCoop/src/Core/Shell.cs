using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace AlderelCoop.Core
{
    /// Windows shell work: shortcuts, the Apps &amp; Features entry, firewall rules.
    public static class Shell
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ALDEREL Co-op";

        public static string DesktopLink =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ALDEREL Co-op.lnk");

        public static string StartMenuDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ALDEREL Co-op");

        /// A .lnk file through the Windows Script Host's shell object.
        public static void CreateShortcut(string lnk, string target, string args, string workDir, string description, string icon)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = target;
            link.Arguments = args;
            link.WorkingDirectory = workDir;
            link.Description = description;
            link.IconLocation = icon + ",0";
            link.Save();
        }

        /// The per-user entry in Apps &amp; Features; its uninstall command runs the installed copy of this exe.
        public static void RegisterUninstall(string installDir, string packVersion, string eftDisplay, long sizeBytes)
        {
            var exe = Path.Combine(installDir, "ALDEREL Co-op.exe");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "ALDEREL Co-op");
                key.SetValue("DisplayVersion", packVersion ?? "");
                key.SetValue("Comments", "Escape from Tarkov " + eftDisplay);
                key.SetValue("Publisher", "ALDEREL");
                key.SetValue("InstallLocation", installDir);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// Removes the entry only when it belongs to this install folder.
        public static void UnregisterUninstall(string installDir)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    var at = key?.GetValue("InstallLocation") as string;
                    if (at == null || !string.Equals(at.TrimEnd('\\'), installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                }
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
            catch
            {
            }
        }

        /// Inbound rules through an elevated netsh: the server's TCP port for a host, and the UDP port
        /// raids are hosted on. False when the elevation prompt is declined or netsh fails.
        public static bool AddFirewallRules(bool host, int serverPort, int raidUdpPort)
        {
            var cmd = "netsh advfirewall firewall delete rule name=\"ALDEREL Co-op raid\" & " +
                      "netsh advfirewall firewall add rule name=\"ALDEREL Co-op raid\" dir=in action=allow protocol=UDP localport=" + raidUdpPort;
            if (host)
                cmd += " & netsh advfirewall firewall delete rule name=\"ALDEREL Co-op server\" & " +
                       "netsh advfirewall firewall add rule name=\"ALDEREL Co-op server\" dir=in action=allow protocol=TCP localport=" + serverPort;
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd)
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
