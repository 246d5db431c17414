/*
 * Runs RegisterApp.exe under Mono with a path argument and checks the eimza key it writes under
 * HKEY_CLASSES_ROOT.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class RegisterAppTests
{
    [Fact]
    public void CreatesTheSchemeWithTheQuotedPath()
    {
        // With false, a missing key throws nothing, so the test always starts without the key.
        Registry.ClassesRoot.DeleteSubKeyTree("eimza", false);
        // The path comes already quoted, and the stored command must keep a single pair of quotes,
        // followed by "%1".
        RegisterApp("\"/opt/e sign/eSignBoxDesktop.exe\"");
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("eimza"))
        {
            Assert.Equal("URL: eimza Protocol", key.GetValue(""));
            Assert.Equal("", key.GetValue("URL Protocol"));
        }
        Assert.Equal("\"/opt/e sign/eSignBoxDesktop.exe\" \"%1\"", Command());
    }

    [Fact]
    public void RewritesADifferingCommandAndDoesNothingWithoutAPath()
    {
        RegisterApp("/opt/old/eSignBoxDesktop.exe");
        // The second run must replace the first path, and an unquoted path gets quotes around it.
        RegisterApp("/opt/new/eSignBoxDesktop.exe");
        Assert.Equal("\"/opt/new/eSignBoxDesktop.exe\" \"%1\"", Command());

        Registry.ClassesRoot.DeleteSubKeyTree("eimza", false);
        // With an empty argument, RegisterApp must exit with 0 without creating the key.
        RegisterApp("");
        Assert.Null(Registry.ClassesRoot.OpenSubKey("eimza"));
    }

    private static string Command()
    {
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"eimza\shell\open\command"))
            return (string)key.GetValue("");
    }

    private static void RegisterApp(string arguments)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegisterApp.exe");
        using (Process registerApp = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
        {
            registerApp.WaitForExit();
            // Every run, including the one without a path, must end with exit code 0.
            Assert.Equal(0, registerApp.ExitCode);
        }
    }
}
