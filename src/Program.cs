/*
 * Runs one hidden, unattended update pass. It records device details and downloads the newest .rar
 * over FTP; only if that download succeeds does it extract the archive, apply it to the target
 * folder, merge Config.json and relaunch the app. The steps share static state in
 * cls_GetFolderDetails, so ExtractFile must run before DeleteExtra, Copy and MergerConfig.
 */
using AutoUpdate;
using AutoUpdate.Classes;
using FluentFTP;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;


namespace AutoUpdate
{
    class Program
    {
        
        static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();
        const int SW_HIDE = 0;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            ShowWindow(GetConsoleWindow(), SW_HIDE); // إخفاء النافذة السوداء

            try
            {
                cls_GetFolderDetails.GetDeviceIp();
                var isSuccess= cls_GetFolderDetails.DownloadRar();

                if(isSuccess)
                {
                    cls_GetFolderDetails.ExtractFile();

                    // Any path with a segment equal to one of these names is left out of the
                    // extra-file comparison.
                    cls_GetFolderDetails.DeleteExtra(new List<string> { 
                        "wwwroot",
                        "appsettings.json" ,
                        "Config.json" ,
                        "PrintBarcodeProperties.json", 
                        "Error.txt",
                        "AutoUpdate",
                        "FingerPort.txt",
                        "CliCfg.ini",
                        });

                    // Package entries with these names anywhere in their path are not copied, so
                    // the device keeps its own settings and ini files; Config.json is instead
                    // merged below.
                    cls_GetFolderDetails.Copy(new List<string> {
                        "appsettings.json" ,
                        "Config.json" ,
                        "PrintBarcodeProperties.json",
                        "Error.txt",
                        "AutoUpdate",
                        "FingerPort.txt",
                        "CliCfg.ini",
                        "clicfgRY4ND.ini",
                        "UpdConfig.ini",
                        });

                    cls_GetFolderDetails.MergerConfig("Config.json");

                    cls_GetFolderDetails.OpenApp();

                    // Removes the extraction folder and the archive; if either is missing, the
                    // exception goes to the catch below.
                    Directory.Delete(cls_GetFolderDetails.SetupFilePath_Extracted, true);
                    File.Delete(cls_GetFolderDetails.SetupFilePath_Rar);
                }


            }
            catch (Exception ex)
            {
                // This records the error only in the log, not in the result that SendResult
                // uploads.
                _Logger.Error(ex, "An error occurred during the update process.");
            }
            finally
            {
                // Send the result to the server
                cls_GetFolderDetails.SendResult();
                // The exit code is 0 even after a failure; the outcome is reported only through
                // the result file and the log.
                Environment.Exit(0);
            }
          
        }
    }
}
