/*
 * Splash form that, once shown, decides how to launch a Java desktop app. It first checks whether
 * that app is already running and whether the eimza URL protocol points at this executable.
 * startApp then picks a Java runtime: a bundled one when esignbox-java.json sits beside the
 * executable, otherwise an installed one. It copies native libraries for the detected bitness and
 * compares the local esignbox_config.xml version with the remote Version list, then either starts
 * the updater or launches the app through JavaControl. With no Java found, downloadList fetches a
 * file list, downloads every entry into the Java folder and launches once all are counted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using eSignBoxDesktop.Model;
using Microsoft.Win32;

namespace eSignBoxDesktop
{
    public partial class frMain : Form
    {
        /// <summary>
        /// First command-line argument, stored by setArgument; it stays null when none was given
        /// and is passed unchanged to jc.runApp.
        /// </summary>
        private string argm;
        /// <summary>
        /// Base URL from the update_url config key; the list and version URLs are formed by
        /// appending names such as DownloadList directly, with no separator inserted.
        /// </summary>
        private string urlprefix = "";

        /// <summary>
        /// Base URL from the update_jurl config key; downloadList prefixes it to each relative file
        /// name taken from the list.
        /// </summary>
        private string urlDownload = "";
        private string downloadURL = "DownloadList";
        private string downloadVersion = "Version";
        private string downloadNewVersion = "NewVersionFiles";
        /// <summary>
        /// Holds only a suffix until the constructor prepends the executable directory, giving for
        /// example C:\App\Java.
        /// </summary>
        private string workingPath = @"\Java";
        /// <summary>
        /// Replaced in the constructor by the executable directory itself; DownloadFileUpdate
        /// appends folder names directly to it.
        /// </summary>
        private string updatePath = @"\";
        private JavaControl jc = new JavaControl();
        private string updateApp = "eSignBoxUpdate.exe";
        /// <summary>
        /// Set once the progress count first reaches its maximum, so the completion branch that
        /// launches the app runs only once, whichever download path gets there first.
        /// </summary>
        private bool updateComplete = false;
        /// <summary>
        /// Filled by LoadConfig in the constructor; initConfig runs before any parsing, so it is
        /// never null after construction even when the config file cannot be read.
        /// </summary>
        private Config currentConfig;
        private bool debugMode = false;
        /// <summary>
        /// Fallback version values used when the config has no matching key or the value does not
        /// parse as an integer.
        /// </summary>
        private int defAppJava = 20190627;
        private int defAppDesktop = 20190627;
        /// <summary>
        /// Remote config kept by CheckVersion when a newer Java version is offered;
        /// DownloadFileUpdate writes it to disk after all update files are in place.
        /// </summary>
        public Config updateNew;

        
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Order matters here: paths are fixed first, the log file name is built from them, logging
        /// is configured, and only then does LoadConfig run, so its log calls reach the file.
        /// </summary>
        public frMain()
        {
            InitializeComponent();
            System.Console.WriteLine("FULL PATH:" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            System.Console.WriteLine("FULL PATH:" + Assembly.GetExecutingAssembly().Location);

            workingPath = ChooseConfigPath() + workingPath;
            updatePath = ChooseConfigPath();
            var logPath = Path.Combine(updatePath, "log");
            // The LogFileName property has to be set before XmlConfigurator.Configure, because the
            // appender configuration reads it when it is applied.
            log4net.GlobalContext.Properties["LogFileName"] = logPath + "\\esignboxdesktop.log";
            log4net.Config.XmlConfigurator.Configure();
            log.Info("Application starting");
            log.Info("Application path:" + updatePath);

            LoadConfig();
            Console.WriteLine(currentConfig.appDesktopVersion);
            Console.WriteLine(currentConfig.appJavaVersion);
            Console.WriteLine(currentConfig.serviceAutoStart);
        }

        /// <summary>
        /// Only args[0] is kept and the rest are ignored; an empty array leaves argm null. Program
        /// calls this before Application.Run, because the launch happens from the Shown handler.
        /// </summary>
        public void setArgument(string[] args)
        {
            if (args.Length > 0)
            {
                argm = args[0];
                Console.WriteLine(args[0]);
            }
        }


        /// <summary>
        /// Both branches run the same sequence and differ only in how Java is detected: the bundled
        /// runtime in a second path, or an installed one.
        /// </summary>
        private void startApp()
        {
            laStatus.Text = "Kontroller Yapılıyor...";
            this.Refresh();
            if (debugMode)
            {
                listeFile();
            }
            if (useOwnjava())
            {
                if (jc.checkJavaSecondPath())
                {
                    log.Info("Akis Driver Checking...");
                    // Libraries are copied before the version check, so they are in place whether
                    // the app is updated or launched.
                    copyDrivers();
                    log.Info("Checking new version");
                    // A true result leads to runUpdate, which starts the updater and exits this
                    // process; otherwise the Java app is launched directly.
                    if (CheckVersion())
                    {
                        log.Info("New version found. Update will start");
                        Console.WriteLine("Update");
                        runUpdate();
                    }
                    else
                    {
                        log.Info("Main Application Starting");
                        Console.WriteLine("Run");
                        runApp();
                    }
                }
                else
                {
                    log.Info("Java not installed");
                    // In this branch the app is not launched here; the launch happens from the
                    // download path once the last file has been counted.
                    downloadList();
                }
            }
            else
            {
                if (jc.checkIfJavaIsInstalled())
                {
                    log.Info("Akis Driver Checking...");
                    copyDrivers();
                    log.Info("Checking new version");
                    if (CheckVersion())
                    {
                        log.Info("New version found. Update will start");
                        Console.WriteLine("Update");
                        runUpdate();
                    }
                    else
                    {
                        log.Info("Main Application Starting");
                        Console.WriteLine("Run");
                        runApp();
                    }
                }
                else
                {
                    log.Info("Java not installed");
                    downloadList();
                }
            }
            Console.WriteLine("Bitti");
            Console.WriteLine(currentConfig.appDesktopVersion);
            Console.WriteLine(currentConfig.appJavaVersion);
            Console.WriteLine(currentConfig.serviceAutoStart);
        }


        /// <summary>
        /// Copies every file under lib64 or lib32, recursively and overwriting, into the executable
        /// directory, keeping subfolders. For example, C:\App\lib64\x\a.dll becomes C:\App\x\a.dll
        /// through the string Replace of the library root.
        /// </summary>
        private void copyDrivers()
        {
            if (jc.isJ64BitMi())
            {
                log.Info("System 64bit Driver use");
                var lib64Path = ChooseConfigPath() + @"\lib64\";
                Console.WriteLine(" 64-> " + lib64Path);
                foreach (var file in Directory.GetFiles(lib64Path, "*.*", SearchOption.AllDirectories))
                {
                    Console.WriteLine(file + " 64-> " + ChooseConfigPath() + @"\");
                    File.Copy(file, file.Replace(lib64Path, ChooseConfigPath() + @"\"), true);
                }
            }
            else
            {
                log.Info("System 32bit Driver use");
                var lib32Path = ChooseConfigPath() + @"\lib32\";
                Console.WriteLine(" 32-> " + lib32Path);
                foreach (var file in Directory.GetFiles(lib32Path, "*.*", SearchOption.AllDirectories))
                {
                    Console.WriteLine(file + " 32-> " + file.Replace(lib32Path, ChooseConfigPath() + @"\"));
                    File.Copy(file, file.Replace(lib32Path, ChooseConfigPath() + @"\"), true);
                }
            }
        }

        /// <summary>
        /// Starts the Java app with argm and the executable directory, shows the completion text,
        /// waits two seconds and exits. Application.MessageLoop is true under Application.Run, so
        /// the normal path is Application.Exit; otherwise the process ends with exit code 1.
        /// </summary>
        private void runApp()
        {
          
            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            
            jc.runApp(argm, appPath);
            log.Info("Main App starting");
            if (Application.MessageLoop)
            {
                // WinForms app
                log.Info("Desktop App Closing");
                laStatus.Text = "Tamamlandı.";
                Thread.Sleep(2000);
                Application.Exit();
            }
            else
            {
                // Console app
                log.Info("Desktop App Closing");
                laStatus.Text = "Tamamlandı.";
                Thread.Sleep(2000);
                Environment.Exit(1);
            }


        }

        /// <summary>
        /// Runs only in debug mode. It writes an XML list in the same Files/file name/hash shape
        /// that downloadList parses, with each hash in the Base64 SHA-256 form that
        /// CalculateHash256 produces.
        /// </summary>
        private void listeFile()
        {
            string[] files = Directory.GetFiles(workingPath, "*.*", SearchOption.AllDirectories);
            string xmlresult = "<Files>";
            foreach (string file in files)
            {
                // Directory.GetFiles returns only files, so this attribute test passes for every
                // entry it yields.
                if ((File.GetAttributes(file) & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    string fileName = file.Replace(@"C:\WelriNix\Java\", "");
                    // Backslashes become forward slashes so the names take the URL form the
                    // download list uses.
                    fileName = fileName.Replace("\\", "/");
                    xmlresult += @"<file name=""" + fileName.Trim() + @""" hash=""" + CalculateHash256(file.Trim()) + @""" />";
                }
            }
            xmlresult += "</Files>";
            File.WriteAllText(@"C:\Welrinix\DownloadList.txt", xmlresult);

        }

        /// <summary>
        /// Builds the target under workingPath from the folder and file name. For example, folder
        /// "bin" and file "java.exe" give &lt;exe dir&gt;\Java\bin\java.exe, while an empty folder
        /// puts the file directly in the Java folder.
        /// </summary>
        public void DownloadFile(string url, string filename, string foldername, string hashval)
        {
            try
            {
                string newFile = workingPath + "\\" + filename;
                if (foldername != "")
                {
                    newFile = workingPath + "\\" + foldername + "\\" + filename;
                }
                newFile = newFile.Replace("/", "\\");
                // Both the target file and its folder must resolve inside workingPath. An entry
                // whose name climbs out, for example through ".." segments, is logged and skipped
                // without advancing the progress count.
                if (!isInsideFolder(workingPath, newFile) || (foldername != "" && !isInsideFolder(workingPath, workingPath + "\\" + foldername)))
                {
                    log.Error("DownloadFile Error: path outside of " + workingPath + ": " + newFile);
                    return;
                }
                // With an empty folder name this checks workingPath itself, so the Java folder is
                // created on first use.
                if (!Directory.Exists(workingPath + "\\" + foldername))
                {
                    Directory.CreateDirectory(workingPath + "\\" + foldername);
                }
                // A file already on disk whose Base64 SHA-256 matches the list entry is counted
                // without downloading. A missing file hashes to "bos", never matches, and is
                // downloaded.
                if (validateHashVal(newFile, hashval))
                {
                    // The increment is clamped at Maximum, so extra counts cannot push Value out
                    // of the bar's range.
                    progressTotal.Value = (((progressTotal.Value + 1) <= progressTotal.Maximum) ? progressTotal.Value + 1 : progressTotal.Maximum);
                    Console.WriteLine("Zaten Var: " + newFile);
                    log.Info("File already up to date: " + newFile);

                    // The non-short-circuit & on two bools gives the same result as && here; both
                    // sides are simply evaluated.
                    if (progressTotal.Value == progressTotal.Maximum & !updateComplete)
                    {
                        updateComplete = true;
                        log.Info("Güncellenme Tamamlandı");
                        laStatus.Text = "Güncellenme Tamamlandı";
                        // JavaControl is pointed at the freshly downloaded runtime before runApp
                        // uses it.
                        jc.setJavaFile(workingPath + @"\bin\java.exe");
                        runApp();
                    }
                }
                else
                {
                    log.Info("File updating: " + newFile);
                    WebClient client = new WebClient();
                    client.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
                    // Counted once this and the other downloads are done; an async download with a busy wait
                    // deadlocks under Mono.
                    BeginInvoke(new AsyncCompletedEventHandler(client_DownloadFileCompleted), client, null);
                    Console.WriteLine(url);
                    Console.WriteLine(newFile);
                    // This download is synchronous on the UI thread. The handler posted above runs
                    // only when control returns to the message loop, after downloadList finishes,
                    // once per posted call.
                    client.DownloadFile(new Uri(url), newFile);
                }
            }
            catch (Exception ex)
            {
                log.Error("DownloadFile Error: " + ex);
            }

        }

        /// <summary>
        /// Counts one finished file and launches when the count first reaches Maximum. For example,
        /// with 3 entries of which 1 was already present, Value is 1 after the loop and the two
        /// posted calls bring it to 3, so the app starts. Neither sender nor e is read.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            progressTotal.Value = (((progressTotal.Value + 1) <= progressTotal.Maximum) ? progressTotal.Value + 1 : progressTotal.Maximum);
            this.Refresh();
            if (progressTotal.Value == progressTotal.Maximum & !updateComplete)
            {
                updateComplete = true;
                log.Info("Güncellenme Tamamlandı");
                laStatus.Text = "Güncellenme Tamamlandı";
                jc.setJavaFile(workingPath + @"\bin\java.exe");
                runApp();
            }
        }

        /// <summary>
        /// Reads a Files document of file elements with name and hash attributes from urlprefix +
        /// DownloadList, then passes every entry to DownloadFile.
        /// </summary>
        private void downloadList()
        {
            progressTotal.Visible = true;
            string listUrl = urlprefix + downloadURL;
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(listUrl);
                System.Xml.XmlNode node = xmlDoc.SelectSingleNode("/Files");
                System.Xml.XmlNodeList childrenNode = node.SelectNodes("file");
                foreach (System.Xml.XmlNode children in childrenNode)
                {
                    // Dictionary.Add throws on a repeated name; the catch below then ends the
                    // whole list before any download starts.
                    dic.Add(children.Attributes.GetNamedItem("name").Value, children.Attributes.GetNamedItem("hash").Value);
                }
                log.Info("Güncelleme İşlemi Başlıyor");
                laStatus.Text = "Güncelleme İşlemi Başlıyor";
                // The count runs from 0 to the number of entries, one step per file. An empty list
                // makes no DownloadFile calls, so nothing launches from here.
                progressTotal.Maximum = dic.Count;
                progressTotal.Minimum = 0;
                progressTotal.Step = 1;
                progressTotal.Value = 0;
                foreach (KeyValuePair<string, string> item in dic)
                {
                    laStatus.Text = "Güncelleme İşlemi Başladı";
                    // Path.GetDirectoryName and Path.GetFileName split a relative name such as
                    // bin/java.exe into folder "bin" and file "java.exe".
                    DownloadFile(urlDownload + item.Key, Path.GetFileName(item.Key), Path.GetDirectoryName(item.Key), item.Value);
                    this.Refresh();
                }
            }
            catch (Exception err)
            {
                log.Error("Java Download Error: " + err);
                Console.WriteLine("Buradaa" + err);
            }
        }

        /// <summary>
        /// Entry point of the launch sequence, raised once the splash is visible, so status text
        /// and dialogs have a window to appear on.
        /// </summary>
        private void frMain_Shown(object sender, EventArgs e)
        {
            log.Info("Application loading");
            laStatus.Text = "Uygulama Yükleniyor Lütfen Bekleyiniz...";
            if (isAppRunning())
            {
                log.Info("Application already running. Action waiting...");
                DialogResult dr = MessageBox.Show("Uygulama zaten çalışıyor. Yeniden başlatılmasını istermisiniz?", "Uygulama Zaten Çalışıyor!", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr == DialogResult.Yes)
                {
                    log.Info("Action Reload Application");
                    // The running instance is stopped before startApp so a single copy is
                    // relaunched.
                    killAppRunning();
                    startApp();
                }
                else if (dr == DialogResult.No)
                {
                    log.Info("Action do nothing");

                    if (Application.MessageLoop)
                    {
                        laStatus.Text = "Uygulama Kapatılıyor";
                        Thread.Sleep(1000);
                        Application.Exit();
                    }
                    else
                    {
                        laStatus.Text = "Uygulama Kapatılıyor";
                        Thread.Sleep(1000);
                        // Console app
                        Environment.Exit(1);
                    }
                    // This line is reached after Application.Exit, which returns and lets the
                    // message loop close, but never after Environment.Exit.
                    log.Info("Application closing");
                }
            }
            else if (RegisterMyProtocol(System.Reflection.Assembly.GetExecutingAssembly().Location) == false)
            {
                log.Info("Application not yet registered to registry. Starting registery app");
                if (jc.runRegApp(System.Reflection.Assembly.GetExecutingAssembly().Location))
                {
                    log.Info("Application preparing");
                    startApp();
                }
            }
            else
            {
                log.Info("Application preparing");
                startApp();
            }

        }

        /// <summary>
        /// Normalizes separators, resolves both paths to full form, trims trailing separators and
        /// compares case-insensitively. The path counts as inside when it equals the root or starts
        /// with root plus a separator, so C:\A\JavaX\f is rejected for root C:\A\Java, and
        /// C:\A\Java\..\f resolves to C:\A\f and is rejected too.
        /// </summary>
        private static bool isInsideFolder(string basePath, string path)
        {
            string root = Path.GetFullPath(basePath.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd('\\', '/');
            string full = Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd('\\', '/');
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces uppercase hexadecimal without dashes, a different encoding from the Base64 used
        /// by CalculateHash256, so the two results cannot be compared with each other.
        /// </summary>
        private static string sha256ToHex(string filePath)
        {
            var sha256 = SHA256.Create();
            byte[] hash;
            using (var stream = File.OpenRead(filePath))
                hash = sha256.ComputeHash(stream);
            return  BitConverter.ToString(hash).Replace("-", String.Empty);
        }

        /// <summary>
        /// The result is true only when both strings compare equal.
        /// </summary>
        private bool validateHashVal(string path, string hash)
        {
            if (string.Compare(CalculateHash256(path), hash) != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the Base64 of the file's SHA-256, always 44 characters for 32 bytes. A missing
        /// file returns the short marker "bos" instead, so a file that does not exist never matches
        /// a list hash.
        /// </summary>
        private string CalculateHash256(string file)
        {
            if (File.Exists(file))
            {
                SHA256 mySHA256 = SHA256.Create();
                byte[] hashValue;
                using (var stream = File.OpenRead(file))
                    hashValue = mySHA256.ComputeHash(stream);
                return Convert.ToBase64String(hashValue);
            }
            return "bos";
        }


        /// <summary>
        /// Only reads the registry. It returns true when HKCR\eimza exists and its
        /// shell\open\command default value is exactly the quoted path followed by "%1", for
        /// example "C:\App\eSignBoxDesktop.exe" "%1".
        /// </summary>
        private static bool RegisterMyProtocol(string myAppPath)
        {
            bool retval = true;

            RegistryKey eimzaRegistry = Registry.ClassesRoot.OpenSubKey("eimza");
            if (eimzaRegistry == null)
                retval = false;
            else
            {
                if (Registry.ClassesRoot.OpenSubKey(@"eimza\shell\open\command").GetValue("").ToString() != "\"" + myAppPath + "\" \"%1\"")
                {
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// The presence of esignbox-java.json beside the executable selects the bundled Java; any
        /// exception while checking counts as absent.
        /// </summary>
        public bool useOwnjava()
        {
            try
            {
                // Check if file exists with its full path    
                if (File.Exists(ChooseConfigPath() + "\\esignbox-java.json"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        //Configler
        public void LoadConfig()
        {
            // Defaults come first and autoUpdate is forced on, so missing keys keep defaults and
            // updates stay enabled. A missing or unreadable file throws inside the try and leaves
            // exactly those defaults.
            currentConfig = initConfig();
            currentConfig.autoUpdate = true;
            try
            {
                string configPath = ChooseConfigPath();
                XmlReader xmlReader = XmlReader.Create(configPath + "\\esignbox_config.xml");
                Console.WriteLine(configPath);
                while (xmlReader.Read())
                {
                    if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "add"))
                    {
                        if (xmlReader.HasAttributes)
                        {
                            // Keys not listed are ignored, and a key that appears again overwrites
                            // the earlier value.
                            switch (xmlReader.GetAttribute("key"))
                            {
                                case "app_java":
                                    currentConfig.appJavaVersion = xmlStr2Int(xmlReader.GetAttribute("value"), defAppJava);
                                    log.Info("App Current Java Version: " + currentConfig.appJavaVersion);
                                    break;
                                case "app_desktop":
                                    currentConfig.appDesktopVersion = xmlStr2Int(xmlReader.GetAttribute("value"), defAppDesktop);
                                    log.Info("App Current Desktop Version: " + currentConfig.appDesktopVersion);
                                    break;
                                case "service_port":
                                    currentConfig.servicePort = xmlStr2Int(xmlReader.GetAttribute("value"), 19019);
                                    log.Info("App Current Service Port: " + currentConfig.servicePort);
                                    break;
                                case "service_auto_start":
                                    currentConfig.serviceAutoStart = xmlStr2Bool(xmlReader.GetAttribute("value"), true);
                                    break;
                                case "auto_update":
                                    currentConfig.autoUpdate = xmlStr2Bool(xmlReader.GetAttribute("value"), true);
                                    log.Info("Auto update status: " + currentConfig.autoUpdate);
                                    break;
                                case "update_url":
                                    // The two URL keys go into fields rather than Config, and
                                    // SaveConfig writes only the five Config keys.
                                    urlprefix = xmlReader.GetAttribute("value");
                                    log.Info("Auto update status: " + urlprefix);
                                    break;
                                case "update_jurl":
                                    urlDownload = xmlReader.GetAttribute("value");
                                    log.Info("Auto update status: " + urlDownload);
                                    break;
                            }

                        }
                    }
                }

                xmlReader.Close();
            }
            catch (Exception e)
            {
                log.Error("LoadConfig: " + e);
            }
        }

        /// <summary>
        /// Compares only appJavaVersion. The remote desktop version is read but does not affect the
        /// result. For example, a local value of 5 and a remote value of 7 return true and keep the
        /// remote config in updateNew. Disabled updates, network errors and parse errors all return
        /// false, so the app launches normally.
        /// </summary>
        public bool CheckVersion()
        {
            if (currentConfig.autoUpdate)
            {
                log.Info("Auto update enabled");

                Config newConfig = new Config();
                newConfig.autoUpdate = true;
                try
                {
                    
                    // Create an XmlReader
                    XmlReader xmlReader = XmlReader.Create(urlprefix + downloadVersion);

                    while (xmlReader.Read())
                    {
                        if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "add"))
                        {
                            if (xmlReader.HasAttributes)
                            {
                                switch (xmlReader.GetAttribute("key"))
                                {
                                    case "app_java":
                                        newConfig.appJavaVersion = xmlStr2Int(xmlReader.GetAttribute("value"), defAppJava);
                                        log.Info("App New Java Version: " + newConfig.appJavaVersion);
                                        break;
                                    case "app_desktop":
                                        newConfig.appDesktopVersion = xmlStr2Int(xmlReader.GetAttribute("value"), defAppDesktop);
                                        log.Info("App New Desktop Version: " + newConfig.appDesktopVersion);
                                        break;
                                    case "service_port":
                                        newConfig.servicePort = xmlStr2Int(xmlReader.GetAttribute("value"), 19019);
                                        log.Info("App New Service Port: " + newConfig.servicePort);
                                        break;
                                    case "service_auto_start":
                                        newConfig.serviceAutoStart = xmlStr2Bool(xmlReader.GetAttribute("value"), true);
                                        break;
                                    case "auto_update":
                                        newConfig.autoUpdate = xmlStr2Bool(xmlReader.GetAttribute("value"), true);
                                        log.Info("Auto update status: " + newConfig.autoUpdate);
                                        break;
                                }

                            }
                        }
                    }
                    xmlReader.Close();
                    // The local autoUpdate flag is already known to be true inside this branch, so
                    // only the version comparison decides.
                    if (currentConfig.appJavaVersion < newConfig.appJavaVersion && currentConfig.autoUpdate)
                    {
                        updateNew = newConfig;
                        log.Info("New version found");
                        return true;
                    }
                    else
                    {
                        log.Info("Current version latest");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    log.Error("CheckVersion: " + e);
                    return false;
                }
            }
            else
            {
                log.Info("Autoupdate disabled.");
                return false;
            }
        }

        /// <summary>
        /// Like downloadList, but it reads NewVersionFiles, whose entries also carry a path
        /// attribute, and targets the executable directory through DownloadFileUpdate.
        /// </summary>
        private void updateList()
        {
            progressTotal.Visible = true;
            string listUrl = urlprefix + downloadNewVersion;
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(listUrl);
                System.Xml.XmlNode node = xmlDoc.SelectSingleNode("/Files");
                System.Xml.XmlNodeList childrenNode = node.SelectNodes("file");
                String host = "";
                foreach (System.Xml.XmlNode children in childrenNode)
                {
                    dic.Add(children.Attributes.GetNamedItem("name").Value, children.Attributes.GetNamedItem("hash").Value);
                    // host is overwritten on every entry, so the path of the last entry is used in
                    // every download URL.
                    host = children.Attributes.GetNamedItem("path").Value;
                }
                log.Info("Güncelleme İşlemi Başlıyor");
                laStatus.Text = "Güncelleme İşlemi Başlıyor";
                progressTotal.Maximum = dic.Count;
                // Unlike downloadList, the count starts at 1 rather than 0.
                progressTotal.Minimum = 1;
                progressTotal.Step = 1;
                progressTotal.Value = 1;
                foreach (KeyValuePair<string, string> item in dic)
                {
                    laStatus.Text = "Güncelleme İşlemi Başladı";
                    DownloadFileUpdate(urlprefix + host + item.Key, Path.GetFileName(item.Key), Path.GetDirectoryName(item.Key), item.Value);
                    this.Refresh();
                }
            }
            catch (Exception err)
            {
                log.Info("UpdateList Error:" + err);
                Console.WriteLine("Buradaa" + err);
            }
        }

        /// <summary>
        /// Places each file at updatePath followed directly by the folder name and then the file
        /// name. Once the count first reaches Maximum, it saves any pending remote config and
        /// launches the app.
        /// </summary>
        public void DownloadFileUpdate(string url, string filename, string foldername, string hashval)
        {
            try
            {
                string newFile = updatePath + foldername + "\\" + filename;
                newFile = newFile.Replace("/", "\\");
                if (!isInsideFolder(updatePath, newFile) || (foldername != "" && !isInsideFolder(updatePath, updatePath + foldername)))
                {
                    log.Error("DownloadFileUpdate Error: path outside of " + updatePath + ": " + newFile);
                    return;
                }
                if (foldername != "" && !Directory.Exists(updatePath + foldername))
                {
                    Directory.CreateDirectory(updatePath + foldername);
                }
                if (validateHashVal(newFile, hashval))
                {
                    progressTotal.Value = (((progressTotal.Value + 1) <= progressTotal.Maximum) ? progressTotal.Value + 1 : progressTotal.Maximum);
                    Console.WriteLine("Zaten Var: " + newFile);
                    log.Info("File already up to date: " + newFile);
                    if (progressTotal.Value == progressTotal.Maximum & !updateComplete)
                    {
                        updateComplete = true;
                        log.Info("Güncellenme Tamamlandı");
                        laStatus.Text = "Güncellenme Tamamlandı";
                        jc.setJavaFile(workingPath + @"\bin\java.exe");
                        // Writing updateNew records the new version numbers, so the next
                        // CheckVersion finds the local version current.
                        if (updateNew != null)
                        {
                            SaveConfig(updateNew);
                        }
                        runApp();
                    }
                }
                else
                {
                    log.Info("File updating: " + newFile);
                    WebClient client = new WebClient();
                    client.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
                    // Starts an async download and spins until IsBusy clears, so files are fetched
                    // one after another. The completion event drives the same counting handler as
                    // downloadList.
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                    client.DownloadFileAsync(new Uri(url), newFile);
                    while (client.IsBusy) ;
                }
            }
            catch (Exception ex)
            {
                log.Error("DownloadFileUpdate Error: " + ex);
            }
        }

        /// <summary>
        /// Rewrites esignbox_config.xml as configuration/appSettings/add elements, the shape
        /// LoadConfig reads, with booleans as lowercase true/false, which xmlStr2Bool accepts in
        /// any case. Any failure is logged and reported as false.
        /// </summary>
        public bool SaveConfig(Config config)
        {
            bool rVal = true;
            try
            {
                string configPath = ChooseConfigPath();
                XmlDocument xmlDoc = new XmlDocument();

                XmlElement configNode = (XmlElement)xmlDoc.AppendChild(xmlDoc.CreateElement("configuration"));

                XmlElement appNode = xmlDoc.CreateElement("appSettings");
                XmlNode appSettings = configNode.AppendChild(appNode);

                XmlElement addNode = xmlDoc.CreateElement("add");
                addNode.SetAttribute("key", "app_java");
                addNode.SetAttribute("value", config.appJavaVersion.ToString());
                appSettings.AppendChild(addNode);

                addNode = xmlDoc.CreateElement("add");
                addNode.SetAttribute("key", "app_desktop");
                addNode.SetAttribute("value", config.appDesktopVersion.ToString());
                appSettings.AppendChild(addNode);

                addNode = xmlDoc.CreateElement("add");
                addNode.SetAttribute("key", "service_port");
                addNode.SetAttribute("value", config.servicePort.ToString());
                appSettings.AppendChild(addNode);

                addNode = xmlDoc.CreateElement("add");
                addNode.SetAttribute("key", "service_auto_start");
                addNode.SetAttribute("value", config.serviceAutoStart ? "true" : "false");
                appSettings.AppendChild(addNode);

                addNode = xmlDoc.CreateElement("add");
                addNode.SetAttribute("key", "auto_update");
                addNode.SetAttribute("value", config.autoUpdate ? "true" : "false");
                appSettings.AppendChild(addNode);



                xmlDoc.Save(configPath + "\\esignbox_config.xml");
                log.Info("Config saved");
            }
            catch (Exception e)
            {
                log.Error("SaveConfig Error: " + e);
                Console.WriteLine(e.ToString());
                rVal = false;
            }
            return rVal;
        }

        /// <summary>
        /// Builds the defaults LoadConfig starts from: the two default version fields, service port
        /// 19019 and service auto-start on. autoUpdate is left unset here.
        /// </summary>
        public Config initConfig()
        {
            Config newConfig = new Config();
            newConfig.serviceAutoStart = true;
            newConfig.appDesktopVersion = defAppDesktop;
            newConfig.appJavaVersion = defAppJava;
            newConfig.servicePort = 19019;

            return newConfig;
        }

        /// <summary>
        /// Returns the executable's directory without a trailing separator, which is why callers
        /// append "\\" themselves.
        /// </summary>
        public string ChooseConfigPath()
        {
            return Path.GetDirectoryName(Application.ExecutablePath);
        }

        /// <summary>
        /// Returns def when the text is null or not an integer; for example, "abc" for service_port
        /// yields 19019.
        /// </summary>
        public int xmlStr2Int(string val, int def)
        {
            try
            {
                return int.Parse(val);
            }
            catch (Exception e)
            {
                return def;
            }
        }

        /// <summary>
        /// Any value other than "true", in any case, gives false rather than def, so "yes" becomes
        /// false. Only a null value, through the exception on ToUpper, returns def.
        /// </summary>
        public bool xmlStr2Bool(String val, bool def)
        {
            try
            {
                return val.ToUpper().Equals("TRUE");
            }
            catch (Exception e)
            {
                return def;
            }
        }

        /// <summary>
        /// Starts the updater, then exits this process after two seconds, the same way runApp does.
        /// </summary>
        private void runUpdate()
        {
            runUpdateApp();
            log.Info("Update app starting ");
            if (Application.MessageLoop)
            {
                // WinForms app
                log.Info("Main App closing ");
                Thread.Sleep(2000);
                Application.Exit();
            }
            else
            {
                // Console app
                log.Info("Main App closing ");
                Thread.Sleep(2000);
                Environment.Exit(1);
            }


        }

        public void runUpdateApp()
        {
            // Starts the updater executable from the executable's own directory.
            Process.Start(Path.Combine(ChooseConfigPath(), updateApp));
        }

        /// <summary>
        /// Uses WMI to find java.exe processes whose command line contains eImzaDesktop.jar, and
        /// reports true when any match has a non-empty command line.
        /// </summary>
        private bool isAppRunning()
        {
            bool rVal = false;

            String query = "SELECT * FROM Win32_Process  WHERE Name = 'java.exe' AND CommandLine LIKE '%eImzaDesktop.jar%'";
            String returnStr = "";
            
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject queryObj in searcher.Get())
            {
                returnStr = queryObj["CommandLine"].ToString();
                if (returnStr != null && returnStr != "")
                {
                    rVal = true;
                }
            }

            return rVal;
        }

        private void killAppRunning()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process  WHERE Name = 'java.exe' AND CommandLine LIKE '%eImzaDesktop.jar%'");
            ManagementObjectCollection results = searcher.Get();
            int processId = 0;
            foreach (ManagementObject result in results)
            {
                // processId ends as the id of the last match; only that process is killed.
                processId = Convert.ToInt32(result["ProcessID"]);
            }
            try
            {
                Process process = Process.GetProcessById(processId);
                process.Kill();
            }
            catch (ArgumentException e)
            {
                // GetProcessById throws ArgumentException when no process with that id exists, for
                // example when it exited between the query and the lookup.
                log.Error("Application Already killed ");

                Console.WriteLine("Already killed");
            }
        }
    }
}
