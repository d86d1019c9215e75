/*
 * Starts AYPlayer.dll under dotnet as a separate process with the given arguments and points its
 * WAV output at a fresh temporary file through AYPLAYER_WAV. A background thread queues every line
 * the program prints. Tests consume those lines in order with WaitFor, write commands with Send,
 * wait on Exit and read the recording with Wav. Dispose kills a process still running and deletes
 * the file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AYPlayer.Tests
{
    /// <summary>
    /// Runs the program as a user would, with its own WAV file, and talks to it through standard
    /// input and output.
    /// </summary>
    internal sealed class PlayerRun : IDisposable
    {
        /// <summary>
        /// A new GUID for each run keeps runs that overlap from writing to the same file.
        /// </summary>
        public readonly string WavPath = Path.Combine(Path.GetTempPath(), "ayplayer-" + Guid.NewGuid() + ".wav");

        private readonly Process process;

        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public PlayerRun(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AYPlayer.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["AYPLAYER_WAV"] = WavPath;
            process = Process.Start(start);

            // A thread of its own, not the thread pool, which blocked tests can starve.
            var reader = new Thread(() =>
            {
                string line;
                // ReadLine returns null once the program closes its output, which ends the thread.
                // The queue is never marked complete, so a WaitFor after that runs until its
                // deadline instead of returning early.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public bool HasExited
        {
            get { return process.HasExited; }
        }

        public static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        /// <summary>
        /// Waits for the next line that holds text, passing over the others.
        /// </summary>
        public string WaitFor(string text, int milliseconds = 10000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            string line;
            // A line taken here is gone, so a later WaitFor only sees lines that come after it.
            // Math.Max keeps the timeout at zero or above, because TryTake treats -1 as waiting
            // forever.
            while (lines.TryTake(out line, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                if (line.Contains(text))
                {
                    return line;
                }
            }
            // Assert.Fail throws, so the return below is only there to satisfy the compiler.
            Assert.Fail("no line with \"" + text + "\"");
            return null;
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public int Exit(int milliseconds = 20000)
        {
            Assert.True(process.WaitForExit(milliseconds), "the program did not end");
            process.WaitForExit();
            return process.ExitCode;
        }

        public short[] Wav()
        {
            return Tests.Wav.Samples(WavPath);
        }

        public void Dispose()
        {
            // File.Delete does nothing when the program never wrote the file, for example when it
            // only printed usage.
            if (!process.HasExited)
            {
                process.Kill();
            }
            File.Delete(WavPath);
        }
    }
}
