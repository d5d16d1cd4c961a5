/*
 * Performs the individual update steps over shared static state. That state holds the FTP
 * credentials and company name from UpdConfig.ini, the target folder from Config.json, the archive
 * and extraction paths, and one UpdateResult that the steps append to. DownloadRar loads both
 * configs and fetches the archive, and ExtractFile unpacks it with WinRAR into a fresh folder.
 * DeleteExtra and Copy work relative to the folder of the first .exe in the package, and
 * MergerConfig adds new JSON keys. SendResult writes the result to ./Files and uploads it over
 * FTP. Most steps catch and record their own errors instead of throwing.
 */
using AutoUpdate.Classes;
using FluentFTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;


namespace AutoUpdate
{
    public static class cls_GetFolderDetails
    {
        static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by ReadUpdConfig; these stay null when UpdConfig.ini is missing.
        /// </summary>
        static string ftpUrl;
        static string username;
        static string password;
        /// <summary>
        /// Forms the remote folders /Updates/{companyName}/LastVersion and
        /// /Updates/{companyName}/UpdatesResponse; it is null if the CompanyName= line is absent.
        /// </summary>
        static string companyName;
        /// <summary>
        /// One result shared by every step and sent once by SendResult.
        /// </summary>
        static UpdateResult updateResult = new UpdateResult();
        /// <summary>
        /// Default target folder; ReadConfig replaces it with Config.json's targetPath, which is
        /// null if that key is absent.
        /// </summary>
        static string targetPath = @"C:\Users\user\OneDrive\Desktop TorneNix\TestUpdate";

        /// <summary>
        /// Relative to the current working directory, whereas UpdConfig.ini is read from the
        /// executable's base directory.
        /// </summary>
        public static string tempPath = @".\Files";
        /// <summary>
        /// Set by DownloadRar to the local path of the last .rar it downloaded.
        /// </summary>
        public static string SetupFilePath_Rar;
        /// <summary>
        /// Set by ExtractFile; DeleteExtra, Copy, MergerConfig and Main's cleanup read it, so they
        /// depend on ExtractFile running first.
        /// </summary>
        public static string SetupFilePath_Extracted;
        
        
        /// <summary>
        /// A missing file returns early and leaves the previous values in place; any other error is
        /// only logged.
        /// </summary>
        private static void ReadUpdConfig()
        {
            try
            {
                var iniFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdConfig.ini");
                if (!File.Exists(iniFilePath))
                {
                    return;
                }
                var lines = File.ReadAllLines(iniFilePath);

                // Split('=')[1] keeps the text between the first and second '=', so Upd1=abc=def
                // gives "abc"; a key must start the line exactly.
                var ftpUrlLine = lines.FirstOrDefault(l => l.StartsWith("Upd1="))?.Split('=')[1];
                var usernameLine = lines.FirstOrDefault(l => l.StartsWith("Upd2="))?.Split('=')[1];
                var passwordLine = lines.FirstOrDefault(l => l.StartsWith("Upd3="))?.Split('=')[1];
                companyName = lines.FirstOrDefault(l => l.StartsWith("CompanyName="))?.Split('=')[1];


                AESEncryption aes = new AESEncryption("REPLACE_WITH_32_CHAR_SECRET_KEY!");
                 // Each value is decrypted in turn; malformed text throws into the catch, which
                 // leaves the values after it unset.
                 ftpUrl = aes.Decryption(ftpUrlLine);
                 username = aes.Decryption(usernameLine);
                 password = aes.Decryption(passwordLine);
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "Error reading UpdConfig.ini");
            }
        }
        /// <summary>
        /// Plain FTP over IPv4 with extended passive data connections and 20-second timeouts; both
        /// callers then raise the timeouts to 30 seconds and set 3 retries.
        /// </summary>
        public static FtpConfig GetFtpConfig()
        {
            return new FtpConfig
            {
                ConnectTimeout = 20000,
                ReadTimeout = 20000,
                DataConnectionType = FtpDataConnectionType.PASVEX,
                EncryptionMode = FtpEncryptionMode.None,
                DataConnectionEncryption = false,
                InternetProtocolVersions = FtpIpVersion.IPv4
            };
        }
        /// <summary>
        /// Compares the target folder with the package and records in ExtraFiles the target files
        /// and folders that have no counterpart in the package.
        /// </summary>
        public static void DeleteExtra(List<string> excludedNames)
        {
            try
            {
                // The package root is the folder of the first .exe found under the extraction
                // folder, so the archive may wrap the app in extra folders.
                var exePath = Directory.GetFiles(SetupFilePath_Extracted, "*.exe", SearchOption.AllDirectories)
                    .FirstOrDefault();
                if (exePath == null)
                {
                    throw new FileNotFoundException("لم يتم العثور على ملف exe");
                }

                var exeDirectory = Path.GetDirectoryName(exePath);

                if (exeDirectory == null)
                    throw new Exception("لم يتم استخراج مسار مجلد exe بشكل صحيح.");

                // Builds package paths relative to exeDirectory: with exeDirectory X\pkg,
                // X\pkg\bin\a.dll becomes bin\a.dll, and X\pkg\wwwroot\a.css is dropped as
                // excluded.
                var sourceRelativePaths = Directory
                    .GetFiles(exeDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(f => !excludedNames.Any(ex => f.Split(Path.DirectorySeparatorChar).Contains(ex, StringComparer.OrdinalIgnoreCase)))
                    .Select(f => f.Replace(exeDirectory, "").TrimStart(Path.DirectorySeparatorChar))
                    .ToHashSet();


                // Puts target files in the same relative form so both sides compare path by path;
                // the HashSet lookup is case-sensitive.
                var targetFiles = Directory
                    .GetFiles(targetPath, "*.*", SearchOption.AllDirectories)
                    .Where(f => !excludedNames.Any(ex => f.Split(Path.DirectorySeparatorChar).Contains(ex, StringComparer.OrdinalIgnoreCase)))
                    .Select(f => f.Replace(targetPath, "").TrimStart(Path.DirectorySeparatorChar))
                    .ToList();


                foreach (var relativeTargetFile in targetFiles)
                {
                    var fileName = Path.GetFileName(relativeTargetFile);
                    // A target file counts as extra when the package has no file at the same
                    // relative path, e.g. old\x.dll present only on the device.
                    if (!sourceRelativePaths.Contains(relativeTargetFile) && !excludedNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                    {
                        var fullTargetFilePath = Path.Combine(targetPath, relativeTargetFile);
                        try
                        {
                            updateResult.ExtraFiles.Add(relativeTargetFile);

                        }
                        catch (Exception ex)
                        {
                            updateResult.AddError(ex, $"DeleteExtraFilesAndFolders - {relativeTargetFile}");
                            _Logger.Error(ex, $"Error deleting extra file: {fullTargetFilePath}");
                        }
                    }
                }




                // Collects the package's relative folder paths, filtered the same way as its
                // files.
                var sourcefolderRelativePaths = Directory
               .GetDirectories(exeDirectory, "*", SearchOption.AllDirectories)
               .Where(d => !excludedNames.Any(ex => d.Split(Path.DirectorySeparatorChar).Contains(ex, StringComparer.OrdinalIgnoreCase)))
               .Select(d => d.Replace(exeDirectory, "").TrimStart(Path.DirectorySeparatorChar))
               .ToHashSet();



                // Longest paths first, so a nested folder is listed before its parent.
                var allTargetFolders = Directory.GetDirectories(targetPath, "*", SearchOption.AllDirectories)
                .OrderByDescending(p => p.Length)
                .Select(d => d.Replace(targetPath, "").TrimStart(Path.DirectorySeparatorChar))


                .ToList();

                foreach (var relativeTargetFolder in allTargetFolders)
                {
                    var folderName = Path.GetFileName(relativeTargetFolder.TrimEnd(Path.DirectorySeparatorChar));
                    // Only the folder's own name is checked against excludedNames here.
                    if (!sourcefolderRelativePaths.Contains(relativeTargetFolder) && !excludedNames.Contains(folderName, StringComparer.OrdinalIgnoreCase))
                    {
                        var fullTargetFolderPath = Path.Combine(targetPath, relativeTargetFolder);
                        try
                        {
                            if (Directory.Exists(fullTargetFolderPath))
                            {
                                // Folders are recorded by full path, whereas files above are
                                // recorded relative to targetPath.
                                updateResult.ExtraFiles.Add(fullTargetFolderPath);

                            }
                        }
                        catch (Exception ex)
                        {
                            updateResult.AddError(ex, fullTargetFolderPath);
                            _Logger.Error(ex, $"Error deleting extra directory: {fullTargetFolderPath}");
                        }
                    }
                }
            

                }
            catch (Exception ex)
            {
                // A failure such as a missing .exe or target folder is recorded, and the update
                // carries on with Copy.
                updateResult.AddError(ex, $"DeleteExtraFilesAndFolders");
                _Logger.Error(ex, $"Error in DeleteExtraFilesAndFolders method.");
            }
        }
        /// <summary>
        /// Creates each non-excluded package folder under targetPath, then copies each non-excluded
        /// file over any existing one and records its relative path.
        /// </summary>
        public static void Copy(List<string> excludeList)
        {
            // A missing .exe is thrown before the try, so it reaches Main's catch and skips
            // MergerConfig, OpenApp and the cleanup.
            var exePath = Directory.GetFiles(SetupFilePath_Extracted, "*.exe", SearchOption.AllDirectories)
                 .FirstOrDefault();
            if (exePath == null)
            {
                throw new FileNotFoundException("لم يتم العثور على ملف exe");
            }

            var exeDirectory = Path.GetDirectoryName(exePath);

            if (exeDirectory == null)
                throw new Exception("لم يتم استخراج مسار مجلد exe بشكل صحيح.");
            try
            {
                var directories = Directory.GetDirectories(exeDirectory, "*", SearchOption.AllDirectories);
                foreach (var dir in directories)
                {
                    if (IsExcluded(dir, excludeList)) continue;

                    // Maps the folder into the target by text replacement, e.g. X\pkg\bin becomes
                    // targetPath\bin.
                    var destDir = dir.Replace(exeDirectory, targetPath);
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                }
                var files = Directory.GetFiles(exeDirectory, "*.*", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    if (IsExcluded(file, excludeList)) continue;

                    // The leading separator is trimmed because Path.Combine would otherwise treat
                    // the rest as rooted and drop targetPath.
                    var relativePath = file.Replace(exeDirectory, "").TrimStart('\\', '/');
                    var destFile = Path.Combine(targetPath, relativePath);

                    // أنشئ الدليل أولاً لو مش موجود
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                    File.Copy(file, destFile, overwrite: true); // ← هيستبدل أي ملف موجود مسبقاً
                    updateResult.CpoiedFiles.Add(relativePath);
                }
            }
            catch (Exception ex)
            {
                updateResult.AddError(ex, $"CopyFilesAndFoldersWithExclusion");
                _Logger.Error(ex, $"Error in CopyFilesAndFoldersWithExclusion method.");
            }
        }
        /// <summary>
        /// Splits on both '\' and '/' and compares each segment without case: a\Config.json\b
        /// matches "config.json", but a\Config.json.bak does not.
        /// </summary>
        private static bool IsExcluded(string path, List<string> excludeList)
        {
            return path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .Any(p => excludeList.Contains(p, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unpacks the archive with WinRAR into a new folder under tempPath, named with a GUID in N
        /// format (32 hex digits).
        /// </summary>
        public static void ExtractFile()
        {
            try
            {
                // A new GUID per run keeps files from earlier extractions out of this folder.
                SetupFilePath_Extracted = Path.Combine(tempPath, "Fenvanex_" + Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(SetupFilePath_Extracted);

                // مسار WinRAR الافتراضي
                string winRarPath = @"C:\Program Files\WinRAR\WinRAR.exe";
                // Falls back to the x86 install folder without checking it; if neither exists,
                // Process.Start throws and the inner catch records it.
                if (!File.Exists(winRarPath))
                {
                    winRarPath = @"C:\Program Files (x86)\WinRAR\WinRAR.exe";
                }

                //  باراميترات استخراج بدون نافذة وبدون رسائل
                string arguments = $"x -ibck -inul \"{SetupFilePath_Rar}\" \"{SetupFilePath_Extracted}\\\"";

                // UseShellExecute must be false for CreateNoWindow to apply.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = winRarPath,
                    Arguments = arguments,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                try
                {
                    // Blocks until WinRAR exits; its exit code is not read, so a failed extraction
                    // shows up later as a missing .exe in DeleteExtra and Copy.
                    Process.Start(psi).WaitForExit();
                }
                catch (Exception ex)
                {
                    updateResult.AddError(ex, $"Error While Extracting: {SetupFilePath_Rar}");
                    _Logger.Error(ex, $"Error while extracting file: {SetupFilePath_Rar}");
                }
            }
            catch (Exception ex)
            {
                updateResult.AddError(ex, $"ExtractFile");
                _Logger.Error(ex, $"Error in ExtractFile method.");
            }
        }
        /// <summary>
        /// Records the IPv4 addresses of each up, non-loopback interface as "name (type) -
        /// address", plus the machine name and StartTime; any exception here goes to Main's catch
        /// before the download.
        /// </summary>
        public static void GetDeviceIp()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            updateResult.DeviceIP.Add($"{ni.Name} ({ni.NetworkInterfaceType}) - {addr.Address}");
                        }
                    }
                }
            }
            updateResult.DeviceName = Environment.MachineName;
            updateResult.StartTime = DateTime.Now;

        }
        /// <summary>
        /// Called from Main's finally: stamps EndTime, writes the result as indented JSON into
        /// ./Files, uploads it and then deletes the local copy.
        /// </summary>
        public static void SendResult()
        {
            // Dates are written on a 12-hour clock, with two spaces before the AM/PM marker.
            var settings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter>
            {
                new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd hh:mm  tt" }
            }
            };
            updateResult.EndTime = DateTime.Now;
            var jsonString = JsonConvert.SerializeObject(updateResult, Formatting.Indented, settings);

            // Hyphens stand in for the colon, which Windows file names cannot contain; runs in the
            // same minute share one name.
            string date = DateTime.Now.ToString("yyyy-MM-dd hh-mm tt");
            var FileName = $"UpdateResult_{updateResult.DeviceName}_{date}.json";

            if (!Directory.Exists(@"./Files"))
                Directory.CreateDirectory(@"./Files");

            var FileLocalPath = @"./Files/" + FileName;

            try
            {
                File.WriteAllText(FileLocalPath, jsonString);
                UploadResponseFile(FileLocalPath, FileName);
                // If the upload throws, this delete is skipped and the JSON file stays in ./Files.
                File.Delete(FileLocalPath);

            }
            catch (Exception ex)
            {
                // Failures are only logged, because the result was serialized before the upload
                // was attempted.
                _Logger.Error(ex, $"Error while sending result file: {FileLocalPath}");
            }
        }
        /// <summary>
        /// Loads both configs, lists /Updates/{companyName}/LastVersion and downloads each .rar
        /// there into tempPath; it returns true only if the last download reported Success.
        /// </summary>
        public static bool DownloadRar()
        {
            try
            {
                ReadUpdConfig();
                ReadConfig();

                // Stays Skipped when no .rar is listed, so the method returns false.
                FtpStatus status = FtpStatus.Skipped;
                // Port 21 is fixed; the settings below replace GetFtpConfig's timeouts.
                using (var ftpClient = new FtpClient(ftpUrl, username, password, 21, GetFtpConfig()))
                {
                    ftpClient.Config.ConnectTimeout = 30000; // 30 seconds connect timeout
                    ftpClient.Config.ReadTimeout = 30000;    // 30 seconds read timeout
                    ftpClient.Config.RetryAttempts = 3;      // Retry 3 times if a transient error occurs
                    ftpClient.Config.DataConnectionType = FtpDataConnectionType.PASVEX;

                    ftpClient.Connect();

                    var files = ftpClient.GetListing($"/Updates/{companyName}/LastVersion");

                    foreach (var item in files)
                    {
                        // With several .rar files, each is downloaded in listing order, and
                        // SetupFilePath_Rar and status end up holding the last one.
                        if (item.Type == FtpObjectType.File && item.FullName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
                        {
                            var remoteFilePath = item.FullName;
                            var filename = Path.GetFileName(remoteFilePath);
                            var downloadPath = Path.Combine(tempPath, filename);
                             SetupFilePath_Rar = downloadPath;

                            // Download the file to the specified local path
                            status = ftpClient.DownloadFile(downloadPath, remoteFilePath);
                        }
                    }
                    ftpClient.Disconnect();
                }
                return status == FtpStatus.Success;

            }
            catch (Exception ex)
            {
                // Any failure returns false, so Main skips every install step and goes straight to
                // SendResult.
                updateResult.AddError(ex, $"ReadVersionFromFTP");
                _Logger.Error(ex, $"Error while downloading RAR file from FTP.");
                return false;
            }
        }
        /// <summary>
        /// Uploads the result into /Updates/{companyName}/UpdatesResponse, creating that folder
        /// when absent and overwriting a file of the same name; errors are recorded, logged and
        /// rethrown to SendResult.
        /// </summary>
        static void UploadResponseFile(string FilePath, string FileName)
        {
            try
            {

                // Reads the credentials again, so they are set even if GetDeviceIp threw before
                // DownloadRar ran.
                ReadUpdConfig();

                string UploadURI = $"/Updates/{companyName}/UpdatesResponse/";

                using (var ftpClient = new FtpClient(ftpUrl, username, password, 21, GetFtpConfig()))
                {
                    ftpClient.Config.ConnectTimeout = 30000; // 30 seconds connect timeout
                    ftpClient.Config.ReadTimeout = 30000;    // 30 seconds read timeout
                    ftpClient.Config.RetryAttempts = 3;      // Retry 3 times if a transient error occurs
                    ftpClient.Config.DataConnectionType = FtpDataConnectionType.PASVEX;

                    ftpClient.Connect();

                    // تأكد من وجود المجلد
                    if (!ftpClient.DirectoryExists(UploadURI))
                    {
                        ftpClient.CreateDirectory(UploadURI, true); // true = ينشئ كل المسار لو مش موجود
                    }

                    // رفع الملف
                    ftpClient.UploadFile(FilePath, UploadURI + "/" + FileName, FtpRemoteExists.Overwrite);
                    ftpClient.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // The result was already serialized, so this error reaches only the log.
                updateResult.AddError(ex, $"uploadFile: {FilePath} to {FileName}");
                _Logger.Error(ex, $"Error while uploading response file: {FilePath} to {FileName}");
                throw;
            }
        }
        /// <summary>
        /// Reads ./Config.json from the working directory and sets targetPath; on error targetPath
        /// keeps its previous value, and DownloadRar ignores the returned object.
        /// </summary>
        private static Cls_Config ReadConfig()
        {
            try
            {

                var read = File.ReadAllText(@"./Config.json");
                Cls_Config config = JsonConvert.DeserializeObject<Cls_Config>(read);
                targetPath = config.targetPath;

                return config;
            }
            catch (Exception ex)
            {
                updateResult.AddError(ex, $"ReadConfig");
                _Logger.Error(ex, $"Error while reading configuration file.");
                return null;
            }
        }
        /// <summary>
        /// Starts the first .exe found under targetPath with its own folder as the working
        /// directory; if there is none, it returns without recording anything.
        /// </summary>
        public static void OpenApp()
        {
            var exePath = Directory.GetFiles(targetPath, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault();
            if (exePath == null)
            {
                return;
            }

            try
            {
                // Process.Start returns at once; the updater does not wait for the app.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = true
                });

            }
            catch (Exception ex)
            {
                updateResult.AddError(ex, $"OpenApp");
                _Logger.Error(ex, $"Error while opening application: {exePath}");
            }
        }
        /// <summary>
        /// Adds each top-level key found only in the package's copy of JsonFile to the device's
        /// copy: original {"a":1} and new {"a":2,"b":3} give {"a":1,"b":3}; nested objects are not
        /// merged.
        /// </summary>
        public static void MergerConfig(string JsonFile)
        {
            try
            {

                // Takes the first match under each folder, so the two copies may come from
                // different subfolders.
                var originalPath = Directory.GetFiles(targetPath, JsonFile, SearchOption.AllDirectories)
                .FirstOrDefault();

                var newPath = Directory.GetFiles(SetupFilePath_Extracted, JsonFile, SearchOption.AllDirectories)
                .FirstOrDefault();
                // File.Exists(null) is false, so a missing file on either side is handled here.
                if (!File.Exists(originalPath) || !File.Exists(newPath))
                {
                    updateResult.Errors.Add($"{JsonFile} Not Exist. \n {originalPath} \n {newPath} ");
                    return;
                }

                var originalText = File.ReadAllText(originalPath);
                var newText = File.ReadAllText(newPath);

                var originalObj = JObject.Parse(originalText);
                var newObj = JObject.Parse(newText);

                bool updated = false;

                foreach (var prop in newObj.Properties())
                {
                    if (!originalObj.ContainsKey(prop.Name))
                    {
                        originalObj.Add(prop.Name, prop.Value);
                        updated = true;
                    }
                }


                if (updated)
                {
                    // Rewrites the file in JObject's indented format rather than its original
                    // layout.
                    File.WriteAllText(originalPath, originalObj.ToString());
                    updateResult.CpoiedFiles.Add($"{JsonFile}✅ تم تحديث original.json بالخصائص الجديدة.");

                }
                else
                {
                    updateResult.CpoiedFiles.Add($"{JsonFile}ℹ\uFE0F لا توجد خصائص جديدة.");
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, $"Error while merging config file: {JsonFile}");
                updateResult.AddError(ex, $"Error while merging config file: {JsonFile}\n{ex.Message}");
            }
        }
    }
}
