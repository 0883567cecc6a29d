/*
 * Installs or updates a desktop client from a web directory listing, then registers it with
 * Windows and starts it. The constructor starts Install, which runs these steps in order: end
 * running client processes, pick the highest-versioned zip in the listing, download and extract it
 * when it is newer than the AppVersion in the installed appsettings.json, write the uninstall
 * registry entry, make sure the .NET 6 desktop runtime is present, start the client and shut down.
 * DownloadUpdate sets the shared field latestVersion and Install reads it afterwards, so
 * DownloadUpdate must run first. Status and progress text go to labelMessage throughout.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO.Compression;
using System.Diagnostics;
using Newtonsoft.Json;
using WshShell = IWshRuntimeLibrary.WshShellClass;

namespace Vega.Client.Installer
{
    public partial class InstallWindow : Window
    {
        /// <summary>
        /// Address of a directory listing whose HTML GetLatestVersionUrl scans for version-named
        /// zip links.
        /// </summary>
        private static string sourceUrl = "https://updates.example:44344/client-versions/";
        private static string destinationPath = @"C:\Program Files\Reparto IT Client"; // Modifica con il percorso desiderato
        /// <summary>
        /// Computed once from destinationPath when the type initializes. Whether this file exists,
        /// and the AppVersion it holds, decide if an update is downloaded.
        /// </summary>
        private static string appSettingsFile = Path.Combine(destinationPath, "appsettings.json");
        /// <summary>
        /// Null until DownloadUpdate runs. It then holds the version being installed, or the
        /// installed version when there is nothing newer.
        /// </summary>
        Version latestVersion = null;
        public InstallWindow()
        {
            InitializeComponent();
            // Install is async void, so the constructor returns at its first await and the window
            // shows while the work continues. Install handles its own exceptions.
            Install();
        }
        private async void Install()
        {
            try
            {
                // Running client processes are ended before anything is extracted so their files
                // can be overwritten. The returned bool is ignored.
                CloseVegaProcesses();
                await DownloadUpdate();
                // Must follow DownloadUpdate, which sets latestVersion. The uninstall command is
                // this installer's own executable name inside the install folder, with "uninstall"
                // as its argument.
                RegisterOrUpdateApplication("Reparto IT Client", latestVersion.ToString(), "Dravavia", destinationPath, $@"{destinationPath}\{AppDomain.CurrentDomain.FriendlyName}.exe", "uninstall");
                await EnsureDotNet6DesktopRuntimeInstalled();
                StartClient();
                // Reached only when every step above completes. Any exception jumps to the message
                // box and leaves the window open.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("L'installazione è fallita: " + ex.Message);
            }
        }

        private void StartClient()
        {
            // The path comes from the Program Files special folder, independently of
            // destinationPath.
            string exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Reparto IT Client\Reparto IT Client.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Reparto IT Client"),
                FileName = exePath,
            };
            // A failed start is reported and swallowed here, so Install still shuts the
            // application down.
            try
            {
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Il riavvio come amministratore è fallito: " + ex.Message);
            }
        }
        /// <summary>
        /// Decides whether to install. If the folder is missing it is created and filled. If the
        /// folder exists without appsettings.json, the files are installed. Otherwise the installed
        /// version is compared with the newest one.
        /// </summary>
        private async Task DownloadUpdate()
        {
            string sourceFileZip = await GetLatestVersionUrl(sourceUrl);

            // The zip file name without its extension is the version; for example, a link ending
            // in 1.4.2.zip gives 1.4.2.
            latestVersion = new Version(Path.GetFileNameWithoutExtension(sourceFileZip));

            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
                await UpdateFiles(sourceFileZip, destinationPath);
            }
            else if (!File.Exists(appSettingsFile))
            {
                await UpdateFiles(sourceFileZip, destinationPath);
            }
            else
            {
                // Parses the settings file as a dynamic JSON object and turns its AppVersion
                // property into a Version.
                dynamic oldConfig = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(appSettingsFile));
                Version oldVersion = new Version(oldConfig.AppVersion.ToString());

                // Only a strictly greater version updates. With 1.4.2 available and 1.4.2
                // installed, nothing is downloaded.
                if (latestVersion > oldVersion)
                {
                    await UpdateFiles(sourceFileZip, destinationPath);
                }
                else
                {
                    // Keeps the registry entry in step with the files actually on disk.
                    latestVersion = oldVersion;
                    labelMessage.Content = $"Nessun aggiornamento disponibile. \n Versione attuale: {oldVersion}";
                }
            }
        }
        /// <summary>
        /// Downloads the listing as text and keeps the link with the highest version. Versions are
        /// compared as Version values rather than strings, so 1.10.0 beats 1.9.0.
        /// </summary>
        private static async Task<string> GetLatestVersionUrl(string source)
        {
            using (HttpClient client = new HttpClient())
            {
                // Scarica il contenuto della directory
                string html = await client.GetStringAsync(source);

                // Trova tutti i link a file .zip
                var matches = Regex.Matches(html, @"href=""(\d+\.\d+\.\d+)\.zip""");

                // Starting at 0.0.0 means the first matched link always replaces this value.
                Version latestVersion = new Version("0.0.0");
                string latestUrl = "";

                foreach (Match match in matches)
                {
                    // Group 1 holds only the three dotted numbers without ".zip", so Version
                    // parses it directly. Names such as 1.2.3.4.zip or ones containing letters do
                    // not match the pattern.
                    string versionString = match.Groups[1].Value; // Estrae la versione
                    Version version = new Version(versionString);

                    if (version > latestVersion)
                    {
                        latestVersion = version;
                        // Built as the source address, a slash and the file name. Only the URL of
                        // the highest version survives the loop.
                        latestUrl = $"{source}/{versionString}.zip";
                    }
                }

                return latestUrl; // Restituisce l'URL più recente
            }
        }
        /// <summary>
        /// Downloads the archive into the install folder itself and extracts every entry over the
        /// existing files. It then deletes the archive and writes the three shortcuts.
        /// </summary>
        private async Task UpdateFiles(string source, string destination)
        {
            labelMessage.Content = "Inizio download";

            // Percorso temporaneo per il file ZIP scaricato
            string zipFilePath = Path.Combine(destination, "update.zip");

            // Scarica il file ZIP
            await DownloadFileWithProgressAsync(source, zipFilePath, progress =>
            {
                // Runs after each buffer is written. The awaits resume on the UI context, so
                // setting the label here is allowed.
                labelMessage.Content = $"Percentuale download: {progress:F2}%";
            });


            // Without the archive the method stops with a message, and no shortcuts are written.
            if (!File.Exists(zipFilePath))
            {
                labelMessage.Content = "Il file zip non è stato scaricato correttamente.";
                return;
            }

            // Estrai i file nella directory di destinazione
            string destinationRoot = Path.GetFullPath(destination);
            // The trailing separator makes the prefix test exact. Without it, a root of C:\App
            // would also accept C:\AppOther\x.dll.
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Calcola il percorso completo della destinazione
                    string entryDestinationPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));

                    // GetFullPath resolves ".." segments, so an entry such as "../x.dll" ends up
                    // outside the root and fails here. One such entry aborts the loop, and files
                    // extracted before it stay.
                    if (!entryDestinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Il percorso dell'elemento '{entry.FullName}' è esterno alla directory di destinazione.");
                    }

                    // Se il file è una directory, creala
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(entryDestinationPath);
                        continue;
                    }

                    // Certifica che la directory esista
                    Directory.CreateDirectory(Path.GetDirectoryName(entryDestinationPath));

                    // Estrai il file, sovrascrivendo se esiste già
                    entry.ExtractToFile(entryDestinationPath, true);
                }
            }

            // Elimina il file ZIP temporaneo
            File.Delete(zipFilePath);

            // Crea collegamenti
            string fullPath = Path.Combine(destination, "Reparto IT Client.exe");
            // Shortcuts go to the all-users Start menu, the all-users Startup folder (so the
            // client launches at each logon) and the public desktop. They are written only when
            // files were updated.
            CreateShortcut(fullPath, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Programs\Reparto IT Client.lnk"));
            CreateShortcut(fullPath, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), @"Reparto IT Client.lnk"));
            CreateShortcut(fullPath, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Reparto IT Client.lnk"));
            // Shown only after extraction and shortcuts succeed. Later steps in Install may
            // replace this text.
            labelMessage.Content = "File scaricati e aggiornati con successo.";
        }

        /// <summary>
        /// Uses the Windows Script Host COM object. The link is written to disk only by Save, and
        /// its working directory is the executable's folder.
        /// </summary>
        private void CreateShortcut(string exePath, string shortcutPath)
        {
            var wsh = new WshShell();
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.Description = "Collegamento a Reparto IT Client";
            shortcut.Save();
        }

        /// <summary>
        /// Looks for any value name starting with "6." under the WindowsDesktop shared-framework
        /// key, read through the 32-bit registry view. A value named 6.0.25 counts as installed;
        /// 7.0.0 does not.
        /// </summary>
        private async Task EnsureDotNet6DesktopRuntimeInstalled()
        {
            string registryKeyPath = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App";
            string targetVersion = "6.";

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(registryKeyPath))
            {
                if (key != null && key.GetValueNames().Any(v => v.StartsWith(targetVersion)))
                {
                    labelMessage.Content = ".NET 6 Desktop Runtime è già installato.";
                    return;
                }
            }

            labelMessage.Content = ".NET 6 Desktop Runtime non è installato. Avvio del download e installazione...";
            // Fixed installer for runtime 6.0.0 x64.
            string downloadUrl = "https://download.visualstudio.microsoft.com/download/pr/a865ccae-2219-4184-bcd6-0178dc580589/ba452d37e8396b7a49a9adc0e1a07e87/windowsdesktop-runtime-6.0.0-win-x64.exe";
            string installerPath = Path.Combine(Path.GetTempPath(), "dotnet-desktop-runtime-6.0.0-installer.exe");

            await DownloadFileWithProgressAsync(downloadUrl, installerPath, progress =>
            {
                labelMessage.Content = $"Percentuale download .NET: {progress:F2}%";
            });

            labelMessage.Content = "Download completato. Avvio dell'installazione...";

            // Configura e avvia il processo di installazione
            Process installerProcess = new Process();
            installerProcess.StartInfo.FileName = installerPath;
            // Runs the installer silently and stops it from rebooting the machine.
            installerProcess.StartInfo.Arguments = "/quiet /norestart"; // Parametri per installazione silenziosa
            installerProcess.StartInfo.UseShellExecute = false;
            installerProcess.StartInfo.CreateNoWindow = true;
            installerProcess.Start();
            // The exit code only changes the status text. A failed runtime install does not throw,
            // so Install still goes on to start the client.
            await installerProcess.WaitForExitAsync();
            if (installerProcess.ExitCode == 0)
            {
                labelMessage.Content = ".NET 6 Desktop Runtime è stato installato con successo.";
            }
            else
            {
                labelMessage.Content = "L'installazione di .NET 6 Desktop Runtime è fallita con codice di uscita: " + installerProcess.ExitCode;
            }
            // Pulizia: Rimuove il file di installazione temporaneo
            if (File.Exists(installerPath))
            {
                // Removed whether the installer succeeded or not.
                File.Delete(installerPath);
            }
        }
        /// <summary>
        /// Streams the response to disk in 1 MB chunks instead of buffering the whole body.
        /// ResponseHeadersRead lets GetAsync return as soon as the headers arrive. Progress is
        /// bytes read divided by Content-Length times 100; for example, 3 MB of 12 MB reports 25.
        /// Without a Content-Length, no progress is reported.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destinationPath, Action<double> reportProgress)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A failing status throws before the FileStream is opened, so an existing file at
                // the destination is not truncated.
                response.EnsureSuccessStatusCode();
                long? totalBytes = response.Content.Headers.ContentLength;

                // FileMode.Create truncates or creates the destination, and FileShare.None blocks
                // other access while it is written.
                using (FileStream fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[1048576]; // Buffer di 1MB
                    long totalBytesRead = 0;
                    int bytesRead;

                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        if (totalBytes.HasValue)
                        {
                            double progress = (double)totalBytesRead / totalBytes.Value * 100;
                            reportProgress(progress);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens or creates the per-application uninstall key under HKLM and fills the values
        /// Windows shows for installed programs. Writing under HKLM needs administrative rights.
        /// </summary>
        private void RegisterOrUpdateApplication(string appName, string displayVersion, string publisher, string installLocation, string uninstallPath, string uninstallArgs = "")
        {
            string uninstallRegistryPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{appName}";

            // Opens the key for writing if it exists and creates it otherwise.
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallRegistryPath, true) ?? Registry.LocalMachine.CreateSubKey(uninstallRegistryPath))
            {
                if (uninstallKey != null)
                {
                    uninstallKey.SetValue("DisplayName", appName);
                    uninstallKey.SetValue("DisplayVersion", displayVersion);
                    uninstallKey.SetValue("Publisher", publisher);
                    uninstallKey.SetValue("InstallLocation", installLocation);
                    // The path and the arguments are joined with a space, so an empty
                    // uninstallArgs leaves a trailing space.
                    uninstallKey.SetValue("UninstallString", $"{uninstallPath} {uninstallArgs}");
                    uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    // NoModify and NoRepair set to 1 hide the Modify and Repair options for this
                    // entry.
                    uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Size in kilobytes, measured over the install folder after extraction.
                    uninstallKey.SetValue("EstimatedSize", EstimateSize(installLocation), RegistryValueKind.DWord);
                }
                else
                {
                    throw new Exception("Impossibile creare o accedere alla chiave di registro.");
                }
            }
        }
        /// <summary>
        /// Sums the lengths of all files in the folder and its subfolders, then divides by 1024
        /// with truncation. 1,536,000 bytes gives 1500, and 1023 bytes gives 0.
        /// </summary>
        private int EstimateSize(string folderPath)
        {
            long size = 0;
            string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                FileInfo fileInfo = new FileInfo(file);
                size += fileInfo.Length;
            }
            return (int)(size / 1024); // Dimensione in KB
        }

        /// <summary>
        /// Drags the window from the link area. When maximized, the window is first restored to
        /// normal size and pinned to the top. percentHorizontal is the cursor's screen X over the
        /// primary screen width; at 960 on a 1920-wide screen it is 0.5, which offsets Left by half
        /// the restored width.
        /// </summary>
        private void LinkContainer_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (this.WindowState == WindowState.Maximized)
                    {
                        this.WindowState = WindowState.Normal;
                        double percentHorizontal = this.PointToScreen(e.GetPosition(this)).X / SystemParameters.PrimaryScreenWidth;
                        this.Top = 0;
                        this.Left = e.GetPosition(this).X - percentHorizontal * this.Width;
                    }

                    // DragMove throws InvalidOperationException if the left button is not down, so
                    // exceptions are swallowed.
                    this.DragMove();
                }
            }
            catch { }
        }
        /// <summary>
        /// Lets the user drag the window from anywhere on it. Errors from DragMove are ignored here
        /// as well.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Ends the application immediately, even in the middle of a download or extraction.
        /// </summary>
        private void closeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Ends every process with the client's executable name and returns true if any were found.
        /// A Win32Exception, for example on denied access, returns false. Other exceptions reach
        /// the catch in Install and stop the installation.
        /// </summary>
        private bool CloseVegaProcesses()
        {
            try
            {
                var processList = Process.GetProcessesByName("Reparto IT Client").ToList();

                if (processList.Count > 0)
                {
                    // Itera attraverso i processi trovati
                    foreach (var process in processList)
                    {
                        process.Kill();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }

}
