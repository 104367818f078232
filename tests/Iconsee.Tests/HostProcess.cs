/*
 * Runs the built Host.dll under dotnet as a child process with its own data directory, and talks
 * to it line by line like a console user. Output and error lines are collected asynchronously into
 * a blocking queue. Run writes one command to stdin and drains that queue until the host echoes
 * "#ok " plus the same command, so every call is synchronous and each line lands in All in the
 * order it was read. Dispose sends quit, kills a host that takes longer than five seconds, and
 * removes a data directory this class made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Iconsee.Tests
{
    // A host start (stubs/Host) run as its own process, driven through stdin like a user.
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled by the process's output and error events on other threads, and emptied only by
        /// Run.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Holds only lines that Run has taken from the queue, so output printed after the last
        /// command's echo is not in it yet.
        /// </summary>
        public readonly List<string> All = new List<string>();
        public readonly string Data;
        /// <summary>
        /// True when the constructor chose the data directory itself. Only then does Dispose delete
        /// it, so a directory a test prepared is left in place.
        /// </summary>
        private readonly bool ownData;

        public HostProcess(string data = null, params string[] args)
        {
            ownData = data == null;
            Data = data ?? NewDataDir();
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(HostDll),
            };
            psi.ArgumentList.Add(HostDll);
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(Data);
            foreach (string a in args) psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            // The handlers are attached before the reads begin, so no line is missed. A null Data
            // marks the end of a stream and is dropped. The "[stderr] " prefix is one of the
            // prefixes AssertNoErrors looks for.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add("[stderr] " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Returns a fresh directory name under the temp folder; the directory itself is not
        /// created here.
        /// </summary>
        public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "iconsee-tests", Guid.NewGuid().ToString("N"));

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that the host can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Two hosts joined on this machine: the first listens, the second connects.
        public static (HostProcess, HostProcess) Pair(string nameA = "Astrid", string nameB = "Bjorn", params string[] extra)
        {
            string address = "127.0.0.1:" + FreePort();
            var a = new HostProcess(null, new[] { "--name", nameA, "--listen", address }.Concat(extra).ToArray());
            // Astrid's host runs a frame before Bjorn's starts. The four rounds of ten frames on
            // each side let the connection complete before the pair is returned.
            a.Run("frames 1");
            var b = new HostProcess(null, new[] { "--name", nameB, "--connect", address }.Concat(extra).ToArray());
            b.Run("frames 1");
            Both(a, b, "frames 10", 4);
            return (a, b);
        }

        // Runs the command on both hosts in turns, so that what one sends the other receives.
        public static void Both(HostProcess a, HostProcess b, string command, int rounds = 1)
        {
            // Each round runs the command on a, then on b; more rounds let replies travel back and
            // forth.
            for (int i = 0; i < rounds; i++) { a.Run(command); b.Run(command); }
        }

        private static string HostDll
        {
            get
            {
                // Walks up from the test binaries to the first directory that holds stubs/Host. If
                // none does, dir ends as null and Path.Combine throws.
                string dir = AppContext.BaseDirectory;
                while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs", "Host"))) dir = Path.GetDirectoryName(dir);
                // The host build follows the test build: Release when the test output path has a
                // Release folder, Debug otherwise.
                string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
                return Path.Combine(dir, "stubs", "Host", "bin", config, "net10.0", "Host.dll");
            }
        }

        // Sends one command and returns what the host printed until it finished it.
        public List<string> Run(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            var output = new List<string>();
            while (true)
            {
                // The 60-second limit applies to each line, not to the whole command. On timeout,
                // the message carries the last 40 lines read.
                if (!lines.TryTake(out string line, TimeSpan.FromSeconds(60)))
                    throw new TimeoutException("no answer to " + command + "\n" + string.Join("\n", All.TakeLast(40)));
                All.Add(line);
                // The echo goes into All but not into the returned output, and it must match the
                // command text exactly.
                if (line == "#ok " + command) return output;
                output.Add(line);
            }
        }

        /// <summary>
        /// Takes the first "key = " line in any section, so the key is given without its section; a
        /// missing key throws.
        /// </summary>
        public string Config(string key) => File.ReadAllLines(Path.Combine(Data, "config", "melrorio.Iconsee.valheim.cfg"))
            .First(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);

        // The ui lines of one object path.
        public List<string> Ui(string path) => Run("ui").Where(l => l.StartsWith("[ui] " + path)).ToList();

        /// <summary>
        /// Checks only the lines Run has already read, which is the output up to the last command's
        /// echo.
        /// </summary>
        public void AssertNoErrors() => Assert.DoesNotContain(All, l => l.StartsWith("[log Error]") || l.StartsWith("[error]") || l.StartsWith("[stderr]"));

        public void Dispose()
        {
            // Errors here are swallowed, since the process may already have exited or its stdin
            // may be closed.
            try
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(5000)) process.Kill();
            }
            catch (Exception) { }
            process.Dispose();
            if (ownData) try { Directory.Delete(Data, true); } catch (Exception) { }
        }
    }
}
