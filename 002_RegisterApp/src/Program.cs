/*
 * Registers the "eimza" URL scheme under HKEY_CLASSES_ROOT so the shell launches the executable
 * whose path is the first argument. If the scheme key is absent, it is created with its open
 * command; otherwise the command is rewritten only when it differs.
 */
using System;
using Microsoft.Win32;

namespace RegisterApp
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no path given, the program exits without touching the registry.
            if (args.Length == 0)
                return;

            string myAppPath = args[0];

            RegisterMyProtocol(myAppPath);
        }

        static void RegisterMyProtocol(string myAppPath)
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("eimza", true);
            if (key == null)
            {
                key = Registry.ClassesRoot.CreateSubKey("eimza");
                key.SetValue(string.Empty, "URL: eimza Protocol");
                // The empty "URL Protocol" value marks the key as a URL scheme handler.
                key.SetValue("URL Protocol", string.Empty);

                RegistryKey commandKey = key.CreateSubKey(@"shell\open\command");
                commandKey.SetValue(string.Empty, BuildOpenCommand(myAppPath));
                commandKey.Close();
            }
            else
            {
                key.Close();
                key = Registry.ClassesRoot.OpenSubKey(@"eimza\shell\open\command", true);
                if (key == null)
                    key = Registry.ClassesRoot.CreateSubKey(@"eimza\shell\open\command");
                string command = BuildOpenCommand(myAppPath);
                // A missing value converts to an empty string, so it counts as different and gets
                // written.
                if (Convert.ToString(key.GetValue("")) != command)
                {
                    key.SetValue(string.Empty, command);
                    key.Close();
                }
            }
            key.Close();
        }

        private static string BuildOpenCommand(string myAppPath)
        {
            // Surrounding quotes are stripped and re-added once, so C:\a b\x.exe becomes "C:\a
            // b\x.exe" "%1", where %1 receives the clicked URL.
            return "\"" + myAppPath.Trim('"') + "\" \"%1\"";
        }
    }

}
