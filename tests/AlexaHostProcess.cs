/*
 * Runs the host example under mono as a child process, writes state names to its input and gathers
 * every line it prints. This process and the child share one XDG_DATA_HOME in a fresh temporary
 * folder, so SettingsPath here is the file the child reads and writes, and Dispose deletes that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Infrastructure.Models;

namespace Tests
{
    /// <summary>
    /// The host example run as a child process with a settings folder of its own; its standard
    /// output shows what the simulated lightbar received.
    /// </summary>
    internal sealed class AlexaHostProcess : IDisposable
    {
        public const string PipeName = "NssAlexaStateHandler.service.NssAlexaService";
        public const string Enabled = "{\"Enabled\":true}";
        /// <summary>
        /// LED status 1 with effect code 1, which EffectSettingDictionary names "Blank".
        /// </summary>
        public const string Blank = "00 08 01 01 0B 02 00 03 00";

        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _process;
        private readonly List<string> _output = new List<string>();

        public AlexaHostProcess(string savedSettings = null)
        {
            // Mono takes LocalApplicationData from XDG_DATA_HOME, so the variable must be set
            // before the settings path is computed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            SettingsPath = ApplicationConstants.GetAlexaSettingsPath_External();
            if (savedSettings != null) File.WriteAllText(SettingsPath, savedSettings);

            var startInfo = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlexaHost.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = _dataHome;

            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (sender, e) =>
            {
                // The handler runs on another thread, hence the lock, and gets null once the
                // stream ends.
                if (e.Data != null) lock (_output) _output.Add(e.Data);
            };
            _process.BeginOutputReadLine();
        }

        public string SettingsPath { get; }

        public string[] Output
        {
            get { lock (_output) return _output.ToArray(); }
        }

        public string Settings => File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;

        /// <summary>
        /// Compares whole lines, so the report must be given as printed: upper-case hex pairs
        /// joined by spaces.
        /// </summary>
        public bool Received(string report) => Output.Contains("Lightbar received: " + report);

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Sends a line that names no state and waits for its refusal, so every line before it has
        /// been handled.
        /// </summary>
        public void Sync()
        {
            // The host finishes each state before it reads the next line, so this refusal is
            // printed only after every earlier line is done.
            Send("-");
            WaitUntil(() => Output.Contains("'-' names no state; skipped."));
        }

        public void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("The host did not get there.");
                Thread.Sleep(50);
            }
        }

        public void Exit()
        {
            // Closing input makes the host's ReadLine give null, which ends its loop.
            _process.StandardInput.Close();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            if (!_process.HasExited) Exit();
            Directory.Delete(_dataHome, true);
        }
    }
}
