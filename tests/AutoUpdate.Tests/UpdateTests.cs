/*
 * End-to-end tests that run the built AutoUpdate.dll against a local FTP server and then inspect
 * the files it leaves behind. FtpServer is an xUnit class fixture shared by every test in
 * UpdateTests: it starts the server once, waits for the port to open, and writes the encrypted
 * connection settings. Each test calls Update, which rebuilds the server's Updates tree and a
 * fresh installed copy, then runs the updater through the stubs/run script. Afterwards the test
 * checks the installed copy, the JSON report uploaded under UpdatesResponse, or the work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using AutoUpdate.Classes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AutoUpdate.Tests
{
    // pyftpdlib on 127.0.0.1:21 in a temporary folder, and UpdConfig.ini beside AutoUpdate.dll naming it.
    public class FtpServer : IDisposable
    {
        public readonly string Base = Directory.CreateTempSubdirectory("autoupdate").FullName;
        public string Root => Path.Combine(Base, "ftp");
        readonly Process server;

        public FtpServer()
        {
            Directory.CreateDirectory(Root);
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -d {Root} -u upd -P secret")
            { RedirectStandardOutput = true, RedirectStandardError = true });
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Polls the port every 100 ms. The exception filter lets the 101st failure propagate,
            // so setup fails after about ten seconds instead of hanging.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", 21).Dispose(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
            // Host, user and password go through Encrypt, so they are in the same format the
            // updater decrypts. CompanyName matches the Acme folder that Update and Report use.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "UpdConfig.ini"),
                $"Upd1={UpdateTests.Encrypt("127.0.0.1")}\nUpd2={UpdateTests.Encrypt("upd")}\nUpd3={UpdateTests.Encrypt("secret")}\nCompanyName=Acme\n");
        }

        public void Dispose()
        {
            // The server is killed before Base is deleted, because it serves Root inside that
            // folder.
            server.Kill();
            Directory.Delete(Base, true);
        }
    }

    public class UpdateTests : IClassFixture<FtpServer>
    {
        // The README's openssl line, with the text as $1.
        const string OpensslLine = "printf %s \"$1\" | openssl enc -aes-256-cbc -K $(printf %s 'REPLACE_WITH_32_CHAR_SECRET_KEY!' | od -An -tx1 | tr -d ' \\n') -iv $(printf %s '_23_HTIW_ECALPER' | od -An -tx1 | tr -d ' \\n') | od -An -tu1 -v | xargs | tr ' ' -";

        readonly FtpServer ftp;
        public UpdateTests(FtpServer ftp) => this.ftp = ftp;

        /// <summary>
        /// Runs the pipeline with text as $1, with "_" filling $0. It returns the ciphertext as
        /// decimal byte values joined by hyphens, so bytes 12 and 200 become "12-200".
        /// </summary>
        public static string Encrypt(string text)
        {
            var p = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { "-c", OpensslLine, "_", text }, RedirectStandardOutput = true });
            var value = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return value;
        }

        // An installed copy, Config.json naming it in a work folder, LastVersion on the server; then stubs/run from that folder.
        (string work, string inst) Update(bool offerRar = true, bool installedConfig = true, bool responseBlocked = false)
        {
            // All tests share one server root through the fixture. Leftover folders or reports
            // from an earlier test would break Report's Single().
            var updates = Path.Combine(ftp.Root, "Updates");
            if (Directory.Exists(updates)) Directory.Delete(updates, true);
            var lastVersion = Directory.CreateDirectory(Path.Combine(updates, "Acme", "LastVersion")).FullName;
            // A plain file takes the path where reports are uploaded, so
            // ReportThatCannotBeUploadedIsKept can check the locally kept copy.
            if (responseBlocked) File.WriteAllText(Path.Combine(updates, "Acme", "UpdatesResponse"), "a file, not a folder");
            if (offerRar) File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "update.rar"), Path.Combine(lastVersion, "update.rar"));

            var folder = Path.Combine(ftp.Base, Guid.NewGuid().ToString("N"));
            var work = Directory.CreateDirectory(Path.Combine(folder, "work")).FullName;
            // The parent of inst/lib is inst, so one call creates both folders and returns the
            // installed-copy path.
            var inst = Directory.CreateDirectory(Path.Combine(folder, "inst", "lib")).Parent.FullName;
            File.WriteAllText(Path.Combine(inst, "lib", "core.dll"), "core 1");
            // old.dll and oldlib have no counterpart in the update, and the tests expect them in
            // the report's ExtraFiles.
            File.WriteAllText(Path.Combine(inst, "old.dll"), "old");
            Directory.CreateDirectory(Path.Combine(inst, "oldlib"));
            if (installedConfig) File.WriteAllText(Path.Combine(inst, "Config.json"), "{\"Port\": 6000}");
            File.WriteAllText(Path.Combine(inst, "appsettings.json"), "{\"Version\": 1}");
            // The updater runs with work as its working directory and finds the installed copy
            // through this targetPath.
            File.WriteAllText(Path.Combine(work, "Config.json"), new JObject { ["targetPath"] = inst }.ToString());

            // Resolves the stubs/run script relative to the test output folder.
            var run = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/run"));
            var p = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { run, Path.Combine(AppContext.BaseDirectory, "AutoUpdate.dll") }, WorkingDirectory = work });
            // WaitForExit returns false after two minutes, which fails the test instead of
            // blocking it.
            Assert.True(p.WaitForExit(120000));
            Assert.Equal(0, p.ExitCode);
            return (work, inst);
        }

        /// <summary>
        /// Single() requires exactly one JSON report, which holds because Update empties Updates
        /// first.
        /// </summary>
        JObject Report() => JObject.Parse(File.ReadAllText(
            Directory.GetFiles(Path.Combine(ftp.Root, "Updates", "Acme", "UpdatesResponse"), "*.json").Single()));

        [Fact]
        public void UpdatesInstalledCopyAndReportsIt()
        {
            var (work, inst) = Update();

            Assert.Equal("core 2", File.ReadAllText(Path.Combine(inst, "lib", "core.dll")).Trim());
            // appsettings.json keeps its installed content, while Config.json keeps Port 6000 and
            // gains Theme from the update.
            Assert.Equal("{\"Version\": 1}", File.ReadAllText(Path.Combine(inst, "appsettings.json")));
            var config = JObject.Parse(File.ReadAllText(Path.Combine(inst, "Config.json")));
            Assert.Equal(6000, (int)config["Port"]);
            Assert.Equal("dark", (string)config["Theme"]);
            // Waits up to about ten seconds, because started.txt may appear after the updater has
            // already exited.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(inst, "started.txt")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(inst, "started.txt")));
            var report = Report();
            Assert.Contains("lib/core.dll", report["CpoiedFiles"].Values<string>());
            Assert.Equal(new[] { "old.dll", Path.Combine(inst, "oldlib") }, report["ExtraFiles"].Values<string>());
            // After the run, the work folder must hold no .rar file and no Fenvanex_ entry.
            Assert.DoesNotContain(Directory.GetFileSystemEntries(work, "*", SearchOption.AllDirectories),
                e => e.EndsWith(".rar") || e.Contains("Fenvanex_"));
        }

        [Fact]
        public void NoRarLeavesInstalledCopyAndStillReports()
        {
            var (_, inst) = Update(offerRar: false);

            Assert.Equal("core 1", File.ReadAllText(Path.Combine(inst, "lib", "core.dll")));
            Assert.Equal("{\"Port\": 6000}", File.ReadAllText(Path.Combine(inst, "Config.json")));
            Assert.False(File.Exists(Path.Combine(inst, "App.exe")));
            // With no update.rar on offer, a report is still uploaded and its Errors list is
            // empty.
            Assert.Empty(Report()["Errors"]);
        }

        [Fact]
        public void ReportThatCannotBeUploadedIsKept()
        {
            var (work, _) = Update(offerRar: false, responseBlocked: true);

            var kept = Directory.GetFiles(Path.Combine(work, "Files"), "UpdateResult_*.json").Single();
            Assert.Equal(Environment.MachineName, (string)JObject.Parse(File.ReadAllText(kept))["DeviceName"]);
        }

        [Fact]
        public void InstalledCopyWithoutConfigIsUpdatedAndTheErrorReported()
        {
            // The installed copy has no Config.json, yet the update still replaces core.dll and
            // the report names Config.json among its errors.
            var (_, inst) = Update(installedConfig: false);

            Assert.Equal("core 2", File.ReadAllText(Path.Combine(inst, "lib", "core.dll")).Trim());
            Assert.False(File.Exists(Path.Combine(inst, "Config.json")));
            Assert.Contains(Report()["Errors"].Values<string>(), e => e.Contains("Config.json"));
        }

        [Fact]
        public void DecryptsTheReadmeOpensslValue()
        {
            // The key is the one used in OpensslLine, so values from Encrypt decrypt back to their
            // plain text, and empty input decrypts to empty.
            var aes = new AESEncryption("REPLACE_WITH_32_CHAR_SECRET_KEY!");
            Assert.Equal("ftp.example.com", aes.Decryption(Encrypt("ftp.example.com")));
            Assert.Equal("", aes.Decryption(""));
        }
    }
}
