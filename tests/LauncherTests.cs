using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using eSignBoxDesktop;
using eSignBoxDesktop.Model;
using Microsoft.Win32;
using Xunit;

// The launcher asks whether any signing app on the machine runs, and all tests share the scheme's key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the launcher as a user does, under Mono, from a copy of this output folder (the launcher,
// RegisterApp, the stand-ins and this exe) of its own, and ends every process that it started from there.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder under a new Guid.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "esignbox-" + Guid.NewGuid().ToString("N"));

    public LauncherTests()
    {
        // Trimming the slash keeps it at the start of each relative part: from "/x/bin", the file
        // "/x/bin/Java/README.txt" is copied to dir + "/Java/README.txt".
        string from = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string copy = dir + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose()
    {
        // Anything whose command line names the folder is ended before the folder is deleted,
        // including the launcher, the signing app, the update server and fake java scripts.
        foreach (var running in Running(dir))
            EndProcess(running.pid);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void StartLogsAndReadsTheConfigAndRunsTheAppWhenTheServerIsDown()
    {
        // No server is started here, so the version check must fail with a WebException and the
        // app must still start once.
        SetValue("esignbox_config.xml", "service_port", "4321");
        Launch("eimza://sign?id=1");
        Assert.Contains("Application starting", Log);
        Assert.Contains("App Current Service Port: 4321", Log);
        Assert.Contains("CheckVersion: System.Net.WebException", Log);
        Assert.Single(SigningApps());
    }

    [Fact]
    public void MissingConfigFallsBackToDefaults()
    {
        // Without the config file the launcher must log the load failure and carry on with
        // defaults, auto update among them.
        File.Delete(Path.Combine(dir, "esignbox_config.xml"));
        Launch("eimza://sign?id=1");
        Assert.Contains("LoadConfig: ", Log);
        Assert.Contains("Auto update enabled", Log);
        Assert.Single(SigningApps());
    }

    [Fact]
    public void FirstStartRegistersTheSchemeOnce()
    {
        // Ending the app first means the second launch asks no question; "not yet registered"
        // appearing once shows it found the first launch's registration.
        Launch("eimza://sign?id=1");
        EndSigningApps();
        Launch("eimza://sign?id=2");
        Assert.Single(Regex.Matches(Log, "not yet registered"));
        using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(@"eimza\shell\open\command"))
            Assert.Equal("\"" + Path.Combine(dir, "eSignBoxDesktop.exe") + "\" \"%1\"", command.GetValue(""));
    }

    [Fact]
    public void LaunchCopiesTheDriversAndStartsTheSigningAppWithTheLink()
    {
        // The 64-bit drivers are expected, so the java on this machine's PATH must report 64-Bit.
        StartServer();
        Launch("eimza://sign?id=3");
        Assert.True(File.Exists(Path.Combine(dir, "card-driver-64.txt")));
        Assert.Contains("Current version latest", Log);
        // /proc joins the arguments with spaces and keeps no quotes, so the jar path and link
        // appear bare.
        Assert.EndsWith(" -jar " + Path.Combine(dir, "eImzaDesktop.jar") + " eimza://sign?id=3", SigningApps().Single().commandLine);
    }

    [Fact]
    public void ThirtyTwoBitJavaGetsTheThirtyTwoBitDrivers()
    {
        // This java exits with 0 but prints no "64-Bit", so isJ64BitMi is false and the 32-bit
        // drivers are chosen.
        Launch("eimza://sign?id=1", FakeJava("echo 'Java HotSpot(TM) Client VM' >&2"));
        Assert.True(File.Exists(Path.Combine(dir, "card-driver-32.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "card-driver-64.txt")));
    }

    [Fact]
    public void NoJavaOnThePathDownloadsJava()
    {
        StartServer();
        // Exiting with 1 makes javaVersion give null, so the java on PATH counts as missing and
        // Java is fetched from the server.
        Launch("eimza://sign?id=1", FakeJava("exit 1"));
        Assert.Contains("Java not installed", Log);
        Assert.True(File.Exists(Path.Combine(dir, "Java", "bin", "java.exe")));
    }

    [Fact]
    public void OwnJavaIsDownloadedOnceAndRunsTheSigningApp()
    {
        StartServer();
        // With esignbox-java.json present, the test expects the launcher to fetch its own Java
        // instead of using the one on PATH.
        File.WriteAllText(Path.Combine(dir, "esignbox-java.json"), "{}");
        Launch("eimza://sign?id=4");
        foreach (string file in new[] { "README.txt", Path.Combine("bin", "java.exe") })
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "www", "Java", file)), File.ReadAllBytes(Path.Combine(dir, "Java", file)));
        Assert.Contains(SigningApps(), app => app.commandLine.Contains(@"\Java\bin\java.exe -jar "));

        EndSigningApps();
        Launch("eimza://sign?id=5");
        // The first launch logs both files as updating, so a total of 2 means the second launch
        // fetched nothing.
        Assert.Equal(2, Regex.Matches(Log, "File updating").Count);
        Assert.Contains(SigningApps(), app => app.commandLine.EndsWith("eimza://sign?id=5"));
    }

    [Fact]
    public void FileWhoseHashMatchesIsNotFetchedAgain()
    {
        StartServer();
        File.WriteAllText(Path.Combine(dir, "esignbox-java.json"), "{}");
        Directory.CreateDirectory(Path.Combine(dir, "Java"));
        // An identical README is already in place, so only java.exe may be fetched.
        File.Copy(Path.Combine(dir, "www", "Java", "README.txt"), Path.Combine(dir, "Java", "README.txt"));
        Launch("eimza://sign?id=1");
        Assert.Contains(@"File already up to date: ", Log);
        Assert.Single(Regex.Matches(Log, @"File updating: .*java\.exe"));
        Assert.Contains(SigningApps(), app => app.commandLine.Contains(@"\Java\bin\java.exe -jar "));
    }

    [Fact]
    public void DownloadNameLeadingOutsideJavaIsRefused() => Beside(nameof(OutsideJava));

    private static void OutsideJava()
    {
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "source.txt");
        File.WriteAllText(source, "x");
        frMain fr = new frMain();
        // Reading Handle creates the form's window before DownloadFile runs.
        Assert.NotEqual(IntPtr.Zero, fr.Handle);
        // The ".." folder would lead outside the Java folder, so no file may appear and the log
        // must show the refusal.
        fr.DownloadFile(new Uri(source).AbsoluteUri, "outside.txt", "..", "");
        Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outside.txt")));
        Assert.Contains("DownloadFile Error: path outside", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "esignboxdesktop.log")));
    }

    [Fact]
    public void NewerVersionStartsTheUpdaterInsteadOfTheApp()
    {
        // A served app_java of 20991231 is newer than the installed one, so the updater is
        // expected to run instead of the app.
        StartServer("20991231");
        Launch("eimza://sign?id=1");
        Assert.Contains("eSignBoxUpdate started", File.ReadAllText(Path.Combine(dir, "eSignBoxUpdate.log")));
        Assert.Empty(SigningApps());
    }

    [Fact]
    public void AutoUpdateOffRunsTheAppDespiteANewerVersion()
    {
        StartServer("20991231");
        // The same newer version is served, but with auto_update off the updater must not start.
        SetValue("esignbox_config.xml", "auto_update", "false");
        Launch("eimza://sign?id=1");
        Assert.False(File.Exists(Path.Combine(dir, "eSignBoxUpdate.log")));
        Assert.Single(SigningApps());
    }

    [Fact]
    public void YesRestartsTheRunningApp()
    {
        Launch("eimza://sign?id=1");
        int first = SigningApps().Single().pid;
        // "y" must end the first app and start a new one with the second link.
        Answer("eimza://sign?id=2", "y");
        Assert.EndsWith("eimza://sign?id=2", SigningApps().Single(app => app.pid != first).commandLine);
        Assert.DoesNotContain(SigningApps(), app => app.pid == first);
    }

    [Fact]
    public void NoClosesTheLauncherAndLeavesTheAppRunning()
    {
        Launch("eimza://sign?id=1");
        var running = SigningApps();
        Answer("eimza://sign?id=2", "n");
        // Equal compares the lists element by element, so the same pids with the same command
        // lines must still run.
        Assert.Equal(running, SigningApps());
    }

    [Fact]
    public void SettingsAreSavedAndReadBack() => Beside(nameof(SettingsRoundTrip));

    private static void SettingsRoundTrip()
    {
        frMain fr = new frMain();
        // Every value differs from the others, so a field saved or read into the wrong place fails
        // the check.
        Assert.True(fr.SaveConfig(new Config { appJavaVersion = 20200101, appDesktopVersion = 20200202, servicePort = 1234, serviceAutoStart = false, autoUpdate = false }));
        fr.LoadConfig();
        // currentConfig is private, so the values LoadConfig read are fetched by reflection.
        Config read = (Config)typeof(frMain).GetField("currentConfig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fr);
        Assert.Equal(new object[] { 20200101, 20200202, 1234, false, false }, new object[] { read.appJavaVersion, read.appDesktopVersion, read.servicePort, read.serviceAutoStart, read.autoUpdate });
        // Unparsable or null text must give the default, and "False" must still be read as false.
        Assert.Equal(7, fr.xmlStr2Int("x", 7));
        Assert.True(fr.xmlStr2Bool(null, true));
        Assert.False(fr.xmlStr2Bool("False", true));
    }

    // Tests.exe <check>: runs the check beside a copy of the launcher, where frMain finds its files.
    private static void Main(string[] args)
    {
        // A failing check leaves an unhandled exception, which ends Tests.exe with a nonzero exit
        // code and its text on standard error, and Beside reports that text.
        typeof(LauncherTests).GetMethod(args[0], BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    private void Beside(string check)
    {
        // Tests.exe gets the launcher's application config, so frMain behaves inside it as it does
        // in the launcher.
        File.Copy(Path.Combine(dir, "eSignBoxDesktop.exe.config"), Path.Combine(dir, "Tests.exe.config"), true);
        ProcessStartInfo start = Start(Path.Combine(dir, "Tests.exe"), check);
        start.RedirectStandardError = true;
        using (Process test = Process.Start(start))
        {
            // Standard error is read to its end before waiting, so a full pipe cannot stall the
            // child.
            string error = test.StandardError.ReadToEnd();
            test.WaitForExit();
            Assert.True(test.ExitCode == 0, error);
        }
    }

    private string Log => File.ReadAllText(Path.Combine(dir, "log", "esignboxdesktop.log"));

    private ProcessStartInfo Start(string exe, string arguments, string path = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = dir };
        // MONO_IOMAP=all makes Mono accept Windows-style paths and file names whose case differs.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (path != null)
            start.EnvironmentVariables["PATH"] = path + ":" + start.EnvironmentVariables["PATH"];
        return start;
    }

    private void Launch(string link, string path = null)
    {
        // A launcher still running after 60 seconds fails the test.
        using (Process launcher = Process.Start(Start(Path.Combine(dir, "eSignBoxDesktop.exe"), link, path)))
            Assert.True(launcher.WaitForExit(60000), "the launcher did not close");
    }

    // Starts the launcher while a signing app runs and answers its question with the key.
    private void Answer(string link, string key)
    {
        using (Process launcher = Process.Start(Start(Path.Combine(dir, "eSignBoxDesktop.exe"), link)))
        {
            // --sync waits until the question's window exists, so the key is only sent once the
            // question is shown.
            XDoTool("search --sync --name \"Uygulama Zaten\"");
            XDoTool("search --name \"eSignBox App\"");
            XDoTool("key " + key);
            Assert.True(launcher.WaitForExit(60000), "the launcher did not close");
        }
    }

    private static void XDoTool(string arguments)
    {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
        {
            // A stuck xdotool is killed after 30 seconds and fails the test.
            bool ended = xdotool.WaitForExit(30000);
            if (!ended)
                xdotool.Kill();
            Assert.True(ended && xdotool.ExitCode == 0, "xdotool " + arguments);
        }
    }

    // A folder holding a java that runs the script.
    private string FakeJava(string script)
    {
        string bin = Path.Combine(dir, "fakebin");
        Directory.CreateDirectory(bin);
        // The script ignores its arguments, so "-version" and "-jar" calls all get the same output
        // and exit code.
        File.WriteAllText(Path.Combine(bin, "java"), "#!/bin/sh\n" + script + "\n");
        // The script must be executable for PATH lookup to run it.
        Process.Start("chmod", "+x " + Path.Combine(bin, "java")).WaitForExit();
        return bin;
    }

    private void SetValue(string file, string key, string value)
    {
        string path = Path.Combine(dir, file);
        // Only an entry written as key="..." value="..." is changed; with no match the file is
        // left as it was, without an error.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "key=\"" + key + "\" value=\"[^\"]*\"", "key=\"" + key + "\" value=\"" + value + "\""));
    }

    // The update server stand-in, serving a Version whose app_java is the one given.
    private void StartServer(string appJava = "20190627")
    {
        SetValue(Path.Combine("www", "Version"), "app_java", appJava);
        // Dispose only frees the handle, so the server keeps running until this test's Dispose
        // ends it.
        Process.Start(Start(Path.Combine(dir, "UpdateServer.exe"), "")).Dispose();
        // The port is probed every 100 ms; after 100 tries the filter stops catching, so the
        // SocketException fails the test after about ten seconds.
        for (int tries = 0; ; tries++)
        {
            try
            {
                new TcpClient("127.0.0.1", 18019).Dispose();
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    // The signing app's java, and with the program's own Java the java.exe that started it.
    private List<(int pid, string commandLine)> SigningApps() => Running(Path.Combine(dir, "eImzaDesktop.jar"));

    private void EndSigningApps()
    {
        foreach (var app in SigningApps())
            EndProcess(app.pid);
    }

    private static void EndProcess(int pid)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                process.Kill();
                // Waiting after Kill makes sure the process is gone before the test goes on or its
                // folder is deleted.
                process.WaitForExit();
            }
        }
        catch (Exception)
        {
            // it ended by itself
        }
    }

    // Each running process whose command line holds the text.
    private static List<(int pid, string commandLine)> Running(string text)
    {
        var found = new List<(int pid, string commandLine)>();
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            try
            {
                string commandLine = File.ReadAllText(proc + "/cmdline").Replace('\0', ' ').Trim();
                // Any process whose command line holds the text matches, wherever it appears in
                // that line.
                if (commandLine.Contains(text))
                    found.Add((int.Parse(Path.GetFileName(proc)), commandLine));
            }
            catch (Exception)
            {
                // not a process, or one that ended meanwhile
            }
        }
        return found;
    }
}
