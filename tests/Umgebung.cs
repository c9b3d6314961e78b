using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TcgLauncher.Tests
{
    // All tests share the stand-in update server on 127.0.0.1:443, so they run one after another.
    [CollectionDefinition("Server")]
    public sealed class ServerSammlung : ICollectionFixture<Umgebung> { }

    public sealed class Umgebung : IDisposable
    {
        /// <summary>
        /// Releases is a temporary folder unique to this fixture and is filled by the publish
        /// script.
        /// </summary>
        public readonly string Projekt, Stubs, Releases, Exe;
        private Process server;

        public Umgebung()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "start"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            Projekt = d;
            Stubs = Path.Combine(Projekt, "stubs");
            // The tests use the Debug net48 build, so the launcher must be built first.
            Exe = Path.Combine(Projekt, "src", "bin", "Debug", "net48", "TCG-CArd-Launcher.exe");
            Releases = Path.Combine(Path.GetTempPath(), "tcg-releases-" + Guid.NewGuid().ToString("N"));
            // Ausfuehren fails the fixture if the setup script exits with a non-zero code.
            Ausfuehren("bash", Path.Combine(Stubs, "einrichten"));
            // Deinstallieren calls cmd.exe, which stubs/ stands in for.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            ServerStarten(false);
        }

        public void ServerStarten(bool ohneRange)
        {
            // Any earlier server is stopped first, so calling this again can switch the
            // --ohne-range option.
            ServerStoppen();
            // If the port still answers after stopping, some other process owns it.
            Assert.False(Erreichbar(), "Port 443 ist belegt: die Tests brauchen ihn für ihren eigenen Update-Server");
            Directory.CreateDirectory(Releases);
            string bin = Path.Combine(Stubs, "bin");
            server = Process.Start(new ProcessStartInfo("python3", string.Format(
                "\"{0}\" --ordner \"{1}\" --zertifikat \"{2}/updates.example.crt\" --schluessel \"{2}/updates.example.key\"{3}",
                Path.Combine(Stubs, "updateserver.py"), Releases, bin, ohneRange ? " --ohne-range" : "")) { UseShellExecute = false });
            // Polls for up to 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !Erreichbar(); i++) Thread.Sleep(100);
            Assert.True(Erreichbar(), "der Update-Server startet nicht");
        }

        private static bool Erreichbar()
        {
            // Any connection failure counts as unreachable.
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 443)) return true; }
            catch (Exception) { return false; }
        }

        public void ServerStoppen()
        {
            if (server == null) return;
            if (!server.HasExited) { server.Kill(); server.WaitForExit(); }
            server = null;
            // Waits up to 5 s for the port to close, so a following start does not see the old
            // server.
            for (int i = 0; i < 50 && Erreichbar(); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            ServerStoppen();
            // Only IOException is ignored; other exceptions still propagate.
            try { Directory.Delete(Releases, true); } catch (IOException) { }
        }

        // Each test starts from an empty releases folder and publishes what it needs.
        public void Leeren()
        {
            // A restart here always comes without --ohne-range.
            if (server == null || server.HasExited) ServerStarten(false);
            // Only subfolders are deleted; files such as text.txt stay.
            foreach (string d in Directory.GetDirectories(Releases)) Directory.Delete(d, true);
        }

        public string Veroeffentlichen(string komponente, string kanal, string version, string text = null)
        {
            string datei = null;
            // Every call with text overwrites the same text.txt, and its path becomes the script's
            // fifth argument.
            if (text != null) { datei = Path.Combine(Releases, "text.txt"); File.WriteAllText(datei, text); }
            var psi = new ProcessStartInfo("bash", string.Format("\"{0}\" {1} {2} {3} {4}", Path.Combine(Stubs, "veroeffentlichen"),
                                           komponente, kanal, version, datei == null ? "" : "\"" + datei + "\""));
            psi.EnvironmentVariables["TCG_RELEASES"] = Releases;
            // Gives the script's standard output, trimmed.
            return Ausfuehren(psi).Trim();
        }

        public static string NeuerOrdner()
        {
            string d = Path.Combine(Path.GetTempPath(), "tcg-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public ProcessStartInfo LauncherInfo(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            // The launcher loads native libraries from stubs/bin.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "bin");
            return psi;
        }

        // Runs the built launcher as the README's start does; gives its exit code and output.
        public int Launcher(out string ausgabe, params string[] args)
        {
            var psi = LauncherInfo(args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Standard error is read asynchronously while standard output is read, so neither
                // pipe can fill and stall the child.
                var fehler = p.StandardError.ReadToEndAsync();
                ausgabe = p.StandardOutput.ReadToEnd();
                // Waits 120 s at most; the error output is appended after the standard output.
                Assert.True(p.WaitForExit(120000), "der Launcher endet nicht");
                ausgabe += fehler.Result;
                return p.ExitCode;
            }
        }

        public static string Ausfuehren(string datei, string args) { return Ausfuehren(new ProcessStartInfo(datei, args)); }

        public static string Ausfuehren(ProcessStartInfo psi)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                var fehler = p.StandardError.ReadToEndAsync();
                string aus = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The failure message carries the command and both outputs.
                Assert.True(p.ExitCode == 0, psi.FileName + " " + psi.Arguments + ": " + aus + fehler.Result);
                return aus;
            }
        }

        // Pumps the window's messages until bedingung holds or the time runs out.
        public static bool Warten(Func<bool> bedingung, int sekunden = 60)
        {
            var uhr = Stopwatch.StartNew();
            while (uhr.Elapsed.TotalSeconds < sekunden)
            {
                // Runs this thread's pending window messages, so the form's events and callbacks
                // happen during the wait.
                Application.DoEvents();
                if (bedingung()) return true;
                Thread.Sleep(20);
            }
            // One last check after the time is up.
            return bedingung();
        }

        public static void Klicken(Control c)
        {
            // Calls the protected OnClick through reflection, which raises Click without real
            // input.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        // A window as Programm.Main makes it, shown, with its first check done.
        internal static Fenster Oeffnen(Aktualisierer akt)
        {
            Fenster f = new Fenster(akt, false);
            f.Show();
            // Uses Warten's default 60 s.
            Assert.True(Warten(() => f.geprueft && !f.beschaeftigt), "die Prüfung endet nicht");
            return f;
        }

        public static Aktualisierer Installiert(string wurzel, Komponente k, string kanal = "stable")
        {
            Aktualisierer akt = new Aktualisierer(wurzel);
            // Installs whatever Holen returns for the component's Id and channel, passing a
            // callback that does nothing and a function that always answers false.
            akt.Installieren(k, akt.Holen(k.Id, kanal), f => { }, () => false);
            return akt;
        }
    }
}
