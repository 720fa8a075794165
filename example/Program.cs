using System;
using System.IO;
using Microsoft.Win32;
using TorviRa;

// Does the host program's part: points the library at a licence server, then logs in.
// Arguments: server URL, user name, password, and "web" for the browser product.
class Program
{
    static void Main(string[] args)
    {
        RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey("Software\\Brivodor");
        key.SetValue("lic.brivodor.be", args[0]);
        key.Close();
        // The installed program provides the folder the library logs to.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALNELIO", "Welnemex 3000"));

        // Login reads the server address setting, so it comes first.
        bool bLogin = ALTALIXWebLicense.Login(args[1], args[2], args.Length > 3 && args[3] == "web");
        Console.WriteLine("Login: " + bLogin + " " + ALTALIXWebLicense.LastError + " " + ALTALIXWebLicense.ErrorMessage);
        bool bAvailable = ALTALIXWebLicense.LicenseServerAvailable();
        Console.WriteLine("LicenseServerAvailable: " + bAvailable);
    }
}
