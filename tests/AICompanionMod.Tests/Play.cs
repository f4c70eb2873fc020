/*
 * Runs one scripted game: it takes a free port, copies the newest mod build into a fresh temp
 * folder with a config aimed at that port, starts the brain process and waits for its health
 * check, then starts the host, waits for it to link her brain, types the lines plus quit and
 * returns both logs. Build picks the last-written output of each project, so tests run whatever
 * was built most recently. The temp folder is removed before returning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace AICompanionMod.Tests
{
    /// <summary>Plays typed lines through the start (stubs/Host) with the brain stand-in on a port of the test's own.</summary>
    public static class Play
    {
        public static readonly string Root = FindRoot();
        static string FindRoot()
        {
            // Climbs from the test binaries to the folder holding stubs/Host; if there is none,
            // GetDirectoryName ends at null and Path.Combine throws.
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "Host"))) d = Path.GetDirectoryName(d);
            return d;
        }

        /// <summary>
        /// Searches every configuration and framework under bin; First throws if the project was
        /// never built.
        /// </summary>
        static string Build(string project, string dll)
            => Directory.GetFiles(Path.Combine(Root, project, "bin"), dll, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();

        static Process Start(string dll, string args)
        {
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                Environment = { ["ALSOFT_DRIVERS"] = "null" }
            });
            return p;
        }

        /// <summary>Runs the lines (one a line) and returns what the host printed, then what the brain logged.
        /// The mod is copied into a folder of its own in a temp dir; prepare may lay files there (beside or in the mod) before the host starts.</summary>
        public static (string game, string brain) Lines(string lines, string hostArgs = "", string brainArgs = "", Action<string> prepare = null)
        {
            int port;
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the brain
            // can bind it.
            using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            // A GUID folder per call keeps parallel tests apart; the mod sits one level down so
            // prepare can add folders beside it.
            string dir = Path.Combine(Path.GetTempPath(), "koa-mod-" + Guid.NewGuid().ToString("N")), mod = Path.Combine(dir, "RenvedorMod");
            string built = Path.GetDirectoryName(Build("src", "AICompanionMod.dll"));
            foreach (string f in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(mod, Path.GetRelativePath(built, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Replaces the copied config so the mod calls only this test's brain.
            File.WriteAllText(Path.Combine(mod, "config.json"), $"{{\"ApiUrl\": \"http://localhost:{port}/api/chat\"}}");
            prepare?.Invoke(mod);

            using Process brain = Start(Build("stubs/Brain", "Brain.dll"), $"--port {port} {brainArgs}");
            var brainOut = new System.Text.StringBuilder();
            brain.OutputDataReceived += (_, e) => { lock (brainOut) brainOut.AppendLine(e.Data); };
            brain.BeginOutputReadLine();
            // Polls /health up to 100 times, 100 ms apart; refused connections surface from
            // .Result as AggregateException and are retried, and after about ten seconds the test
            // goes on regardless.
            using (var http = new HttpClient())
                for (int i = 0; i < 100; i++)
                {
                    try { if (http.GetAsync($"http://localhost:{port}/health").Result.IsSuccessStatusCode) break; }
                    catch (AggregateException) { }
                    Thread.Sleep(100);
                }

            using Process host = Start(Build("stubs/Host", "Host.dll"), $"--mod \"{mod}\" {hostArgs}");
            var hostOut = new System.Text.StringBuilder();
            host.OutputDataReceived += (_, e) => { lock (hostOut) hostOut.AppendLine(e.Data); };
            host.ErrorDataReceived += (_, e) => { lock (hostOut) hostOut.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            // the player starts once the game is up and her brain is linked
            for (int i = 0; i < 300 && !host.HasExited && !hostOut.ToString().Contains("[brain] Hello from "); i++) Thread.Sleep(100);
            // Stripping carriage returns keeps CRLF strings at one command a line; quit ends the
            // session.
            host.StandardInput.WriteLine(lines.Replace("\r", "") + "\nquit");
            host.StandardInput.Flush();
            // After three minutes the host's process tree is killed; the untimed WaitForExit also
            // waits for redirected output to drain.
            if (!host.WaitForExit(180_000)) host.Kill(true);
            host.WaitForExit();
            brain.Kill(true);
            brain.WaitForExit();
            Directory.Delete(dir, true);
            return (hostOut.ToString(), brainOut.ToString());
        }
    }
}
