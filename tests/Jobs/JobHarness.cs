using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit.Sdk;

namespace HeadExtension.Tests
{
    /// <summary>
    /// One built program (the radio stand-in or the desktop host) run as a process: typed into through stdin, its
    /// output lines collected.
    /// </summary>
    internal sealed class JobProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public JobProcess(string name, string dll, IEnumerable<string> args)
        {
            Name = name;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = JobRig.RepoRoot
            };
            info.ArgumentList.Add(dll);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (sender, e) => Add(e.Data);
            _process.ErrorDataReceived += (sender, e) => Add(e.Data == null ? null : "stderr: " + e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Name { get; }

        /// <summary>
        /// How many lines have arrived; a mark for waiting on what comes later.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lines)
                {
                    return _lines.Count;
                }
            }
        }

        public string[] Lines(int from = 0)
        {
            lock (_lines)
            {
                return _lines.Skip(from).ToArray();
            }
        }

        private void Add(string line)
        {
            if (line == null)
            {
                return;
            }

            lock (_lines)
            {
                _lines.Add(line);
                Monitor.PulseAll(_lines);
            }
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for the process to end by itself; its exit code, or null if it is still running.
        /// </summary>
        public int? WaitForExit(double seconds = 30) =>
            _process.WaitForExit(TimeSpan.FromSeconds(seconds)) ? _process.ExitCode : (int?)null;

        /// <summary>
        /// Waits for a line (from the mark on) matching the pattern; fails with everything printed so far.
        /// </summary>
        public Match WaitFor(string pattern, int from = 0, double seconds = 30)
        {
            var regex = new Regex(pattern);
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                for (var i = from; ; i++)
                {
                    while (i >= _lines.Count)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            throw new XunitException($"{Name}: no line matching /{pattern}/ within {seconds} s.\n{Name} printed:\n{string.Join("\n", _lines)}");
                        }
                        Monitor.Wait(_lines, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                    }

                    var match = regex.Match(_lines[i]);
                    if (match.Success)
                    {
                        return match;
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill(true);
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
        }
    }

    /// <summary>
    /// A radio stand-in and the desktop host as the tests run them: each rig on its own loopback address and temp
    /// data folder, both killed and the folder removed on dispose.
    /// </summary>
    internal sealed class JobRig : IDisposable
    {
        // Printed by the host for an unknown command; it ends a `screen` listing.
        private const string EndOfScreen = "^commands: screen";

        private readonly List<JobProcess> _radios = new List<JobProcess>();

        public static readonly string RepoRoot = FindRepoRoot();

        private static readonly string Configuration =
            typeof(JobRig).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";

        public JobRig(string address)
        {
            Address = address;
            Folder = Path.Combine(Path.GetTempPath(), "job-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Address { get; }

        /// <summary>
        /// The temp folder: the host's data folder is Folder/data; other test files go beside it.
        /// </summary>
        public string Folder { get; }

        public string DataFolder => Path.Combine(Folder, "data");

        public JobProcess Radio => _radios.FirstOrDefault();

        public JobProcess Host { get; private set; }

        private static string FindRepoRoot()
        {
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                if (File.Exists(Path.Combine(folder.FullName, "HeadExtension.slnx")))
                {
                    return folder.FullName;
                }
            }
            throw new InvalidOperationException("HeadExtension.slnx not found above " + AppContext.BaseDirectory);
        }

        private static string Dll(string project) =>
            Path.Combine(RepoRoot, "stubs", project, "bin", Configuration, "net10.0", project + ".dll");

        /// <summary>
        /// Starts a radio stand-in and waits until it listens; the groups file defaults to stubs/Radio/groups.txt.
        /// </summary>
        public JobProcess StartRadio(string address = null, string groupsFile = null, params string[] options)
        {
            var radio = new JobProcess("radio", Dll("Radio"),
                new[] { groupsFile ?? Path.Combine(RepoRoot, "stubs", "Radio", "groups.txt"), "--address", address ?? Address }.Concat(options));
            _radios.Add(radio);
            radio.WaitFor("^radio .* listening");
            return radio;
        }

        public JobProcess StartHost(params string[] options)
        {
            Host = new JobProcess("host", Dll("Host"), new[] { "--radio", Address, "--data", DataFolder }.Concat(options));
            return Host;
        }

        /// <summary>
        /// Radio and host, and the host registered with the radio.
        /// </summary>
        public JobRig Connected(params string[] hostOptions)
        {
            StartRadio();
            StartHost(hostOptions);
            Radio.WaitFor("^registered client");
            return this;
        }

        public void Send(string line) => Host.Send(line);

        /// <summary>
        /// The host's `screen` listing: the visible page's heading line, then one line per shown element.
        /// </summary>
        public string[] Screen()
        {
            var from = Host.Count;
            Host.Send("screen");
            Host.Send("?");
            Host.WaitFor(EndOfScreen, from);
            var lines = Host.Lines(from);
            var start = Array.FindIndex(lines, l => l.StartsWith("== "));
            var end = Array.FindIndex(lines, start + 1, l => Regex.IsMatch(l, EndOfScreen));
            return lines.Skip(start).Take(end - start).ToArray();
        }

        /// <summary>
        /// Takes screens until one shows what the predicate wants; fails with the last screen and the output.
        /// </summary>
        public string[] WaitForScreen(Func<string[], bool> wanted, string what, double seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var screen = Screen();
                if (wanted(screen))
                {
                    return screen;
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new XunitException($"The screen never showed {what} within {seconds} s. Last screen:\n{string.Join("\n", screen)}\n" +
                                             $"host printed:\n{string.Join("\n", Host.Lines())}\nradio printed:\n{string.Join("\n", Radio?.Lines() ?? new string[0])}");
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The screen once a line of it equals the text.
        /// </summary>
        public string[] WaitForScreenLine(string line, double seconds = 30) =>
            WaitForScreen(screen => screen.Contains(line), $"the line \"{line}\"", seconds);

        /// <summary>
        /// Opens the menu and taps an entry for another page; waits until the menu is closed.
        /// </summary>
        public void Navigate(string entry)
        {
            var from = Host.Count;
            Send("menu");
            Host.WaitFor("^page: menu open$", from);
            Send("tap " + entry);
            Host.WaitFor("^page: menu closed$", from);
            SettleMenu();
        }

        /// <summary>
        /// After a page change from the menu the app closes the menu once more 100 ms later (MainPage.NavigateFromMenu),
        /// which would close a menu opened in between.
        /// </summary>
        public static void SettleMenu() => Thread.Sleep(500);

        /// <summary>
        /// A touch on a control named in XAML: finger down, then up.
        /// </summary>
        public void Touch(string name)
        {
            Send("press " + name);
            Send("release " + name);
        }

        public void Dispose()
        {
            Host?.Dispose();
            foreach (var radio in _radios)
            {
                radio.Dispose();
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
    }
}
