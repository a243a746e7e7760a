using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// A stable id of this computer, derived from machine-level facts only, so reinstalling the
    /// add-in keeps it: Windows' MachineGuid, else the machine name.
    /// </summary>
    public static class MachineCode
    {
        private static readonly Lazy<string> _code = new Lazy<string>(Compute);

        public static string Get() => _code.Value;

        public static string FriendlyName() => Environment.MachineName;

        private static string Compute()
        {
            string id = ReadMachineId() ?? "name:" + Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("RevitLiteShare|" + id.Trim().ToLowerInvariant()));
            return Convert.ToHexString(hash, 0, 16);
        }

        private static string ReadMachineId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // The 64-bit view avoids WOW64 redirection, which hides MachineGuid.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0) return "win:" + guid;
                }
            }
            catch { /* fall back to the machine name */ }
            return null;
        }
    }
}
