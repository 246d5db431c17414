/*
 * Finds a java that can run and starts the signing app's jar with it. Each of the two checks
 * either fails and leaves the choice alone, or stores its java in javaFile: checkIfJavaIsInstalled
 * tries the one on PATH, and checkJavaSecondPath tries the Java folder beside the executable.
 * isJ64BitMi and runApp then use whichever java was stored last. runRegApp is separate: it runs
 * RegisterApp.exe with elevation and reports whether it exited with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace eSignBoxDesktop
{
    public class JavaControl
    {
        /// <summary>
        /// Until a check or setJavaFile changes it, "java" makes Process.Start look the program up
        /// on PATH.
        /// </summary>
        private string javaFile = "java";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public bool checkIfJavaIsInstalled()
        {
            // On failure javaFile is left as it is, so a java chosen earlier by
            // checkJavaSecondPath or setJavaFile is kept.
            if (javaVersion("java") == null)
            {
                return false;
            }
            javaFile = "java";
            return true;
        }

        public bool checkJavaSecondPath()
        {
            string ownJava = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Java", "bin", "java.exe");
            if (!File.Exists(ownJava))
            {
                return false;
            }
            javaFile = ownJava;
            return true;
        }

        public bool isJ64BitMi()
        {
            string version = javaVersion(javaFile);
            // A java that does not run gives null and so counts as not 64-bit; the match is
            // case-sensitive and covers both output streams.
            return version != null && version.Contains("64-Bit");
        }

        public void setJavaFile(string path)
        {
            javaFile = path;
        }

        public void runApp(string argm, string appPath)
        {
            // For appPath "C:\app" and a link, the arguments become -jar "C:\app\eImzaDesktop.jar"
            // "link"; with a null argm only the jar is given.
            string arguments = "-jar \"" + Path.Combine(appPath, "eImzaDesktop.jar") + "\"";
            if (argm != null)
            {
                arguments += " \"" + argm + "\"";
            }
            log.Info("Java: " + javaFile + " " + arguments);
            // The launcher does not wait for the app, which keeps running after it returns.
            Process.Start(new ProcessStartInfo(javaFile, arguments) { UseShellExecute = false, WorkingDirectory = appPath });
        }

        public bool runRegApp(string appLocation)
        {
            try
            {
                ProcessStartInfo regApp = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "RegisterApp.exe"), "\"" + appLocation + "\"");
                // With UseShellExecute the "runas" verb asks Windows for elevation; a refused
                // prompt throws, and the catch turns that into false.
                regApp.Verb = "runas";
                regApp.UseShellExecute = true;
                using (Process process = Process.Start(regApp))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                log.Error("RegisterApp Error: " + e);
                return false;
            }
        }

        // The output of "-version", null when this Java does not run.
        private static string javaVersion(string file)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(file, "-version") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process process = Process.Start(start))
                {
                    // java -version writes its text to standard error, so that part comes first in
                    // the joined text.
                    string version = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 ? version : null;
                }
            }
            catch (Exception e)
            {
                log.Info("Java not found: " + file + " " + e.Message);
                return null;
            }
        }
    }
}
