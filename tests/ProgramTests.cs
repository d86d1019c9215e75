/*
 * Runs the built program as a user would, through PlayerRun, with file lists, a serial device path
 * and single-letter commands on standard input. It checks the printed lines, the exit code, the
 * length and pitch of the WAV recording, and, for serial output, the bytes that reach a pty. Each
 * test waits for lines in the order the program prints them, because PlayerRun drops every line it
 * passes over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AYPlayer.Tests
{
    /// <summary>
    /// The start, run as a user runs it. tone.vtx holds 50 frames (1 s) of tone A at 433 Hz, with
    /// the frame number in register 11, and loops to frame 0.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string Tone = PlayerRun.Data("tone.vtx");

        [Fact]
        public void WithoutFilesItPrintsUsageAndOutputs()
        {
            using (var run = new PlayerRun())
            {
                run.WaitFor("Usage");
                // Usage must name soundcard among the outputs, and with no files given the program
                // ends with code 0.
                run.WaitFor("soundcard");
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void ListOfTwoFilesPlaysOnTheSoundCardAndEnds()
        {
            using (var run = new PlayerRun(Tone, Tone))
            {
                run.WaitFor("Title: Tone");
                run.WaitFor("Artist: Tester");
                run.WaitFor("Frames: 50 at 50 Hz");
                // Each entry prints its own frame line, and a line that has been taken cannot
                // match again, so two waits show that both entries started.
                run.WaitFor("Frames: 50 at 50 Hz");
                Assert.Equal(0, run.Exit());
                short[] wav = run.Wav();
                Assert.InRange(Wav.Seconds(wav), 1.9, 2.5);
                // Two one-second entries give about 2 s. The 1.2 to 1.8 s window lies inside the
                // second entry, so its 433 Hz tone was recorded as well.
                Assert.InRange(Wav.Pitch(wav, 1.2, 1.8), 425, 441);
            }
        }

        [Fact]
        public void AyFileWithTwoSongsGivesTwoEntries()
        {
            string ay = Path.Combine(Path.GetTempPath(), "ayplayer-" + Guid.NewGuid() + ".ay");
            File.WriteAllBytes(ay, FileAYTests.BuildAy());
            using (var run = new PlayerRun(ay))
            {
                run.WaitFor("Title: Song A");
                run.WaitFor("Title: Song B");
                // Once both songs are listed, one next command followed by a normal exit is
                // expected.
                run.Send("n");
                Assert.Equal(0, run.Exit());
            }
            File.Delete(ay);
        }

        [Fact]
        public void WrongFormatPrintsItsReadersErrorAndTheNextFilePlays()
        {
            string bad = Path.Combine(Path.GetTempPath(), "ayplayer-" + Guid.NewGuid() + ".stc");
            File.WriteAllText(bad, "This is not a tune, only some text.\n");
            // The three entries come in this order: text under an .stc name, which its reader
            // rejects; a path that cannot be opened; and the real tune, which must still play.
            using (var run = new PlayerRun(bad, Path.Combine(Path.GetTempPath(), "missing.pt3"), Tone))
            {
                run.WaitFor("Wrong STC file structure!");
                run.WaitFor("Can't open");
                run.WaitFor("Title: Tone");
                Assert.Equal(0, run.Exit());
            }
            File.Delete(bad);
        }

        [Fact]
        public void OutputThatFailsEndsTheProgramWithAnError()
        {
            using (var run = new PlayerRun("--device", "/nonexistent/ttyAY", Tone))
            {
                run.WaitFor("Can't play on /nonexistent/ttyAY");
                // After the message naming the device, only a nonzero exit code is required.
                Assert.NotEqual(0, run.Exit());
            }
        }

        [Fact]
        public void PauseThenResumeGoesOnFromTheSameFrame()
        {
            using (var run = new PlayerRun(Tone))
            {
                run.WaitFor("Frames:");
                // 400 ms is about 20 of the 50 frames, so the pause lands well past 1 %.
                Thread.Sleep(400);
                run.Send("p");
                string paused = run.WaitFor("paused at");
                Thread.Sleep(300);
                run.Send("p");
                string resumed = run.WaitFor("playing at");
                // Everything from " at " onward, the reported position, must match, so resuming
                // starts where the pause left off.
                Assert.Equal(paused.Substring(paused.IndexOf(" at ")), resumed.Substring(resumed.IndexOf(" at ")));
                Assert.NotEqual("paused at 1%", paused);
                Assert.Equal(0, run.Exit());
                // The range allows little beyond the tune's 1 s, so the paused time is not
                // expected to add audio to the WAV.
                Assert.InRange(Wav.Seconds(run.Wav()), 0.9, 1.3);
            }
        }

        [Fact]
        public void StopRewindsAndNextGoesToTheNextEntry()
        {
            using (var run = new PlayerRun(Tone, Tone))
            {
                run.WaitFor("Frames:");
                Thread.Sleep(400);
                run.Send("s");
                // Stop rewinds to the start, which is shown as 1 %, and playing again reports that
                // same position.
                run.WaitFor("stopped at 1%");
                run.Send("p");
                run.WaitFor("playing at 1%");
                run.Send("n");
                run.WaitFor("next at");
                // The 500 ms limit shows that next moves to the second entry at once, rather than
                // after the first one ends.
                run.WaitFor("Frames:", 500);
                Assert.Equal(0, run.Exit());
                // About 0.4 s of the first entry, a little more after it resumes, and the whole
                // second entry add up to roughly 1.4 s.
                Assert.InRange(Wav.Seconds(run.Wav()), 1.3, 1.9);
            }
        }

        [Fact]
        public void GoToFiftyPercentPlaysOnlyTheSecondHalf()
        {
            using (var run = new PlayerRun(Tone))
            {
                run.WaitFor("Frames:");
                run.Send("g 50");
                run.WaitFor("playing at 50%");
                Assert.Equal(0, run.Exit());
                // From 50 %, 25 frames at 50 Hz remain, which is about 0.5 s, plus whatever played
                // before the command arrived.
                Assert.InRange(Wav.Seconds(run.Wav()), 0.4, 0.8);
            }
        }

        [Fact]
        public void LoopKeepsTheTunePlayingPastItsEnd()
        {
            using (var run = new PlayerRun(Tone))
            {
                run.WaitFor("Frames:");
                run.Send("l");
                run.WaitFor("loop on");
                // 1.7 s is past the end of the 1 s tune, so a program still running shows that it
                // went back to frame 0.
                Thread.Sleep(1700);
                Assert.False(run.HasExited);
                run.Send("q");
                Assert.Equal(0, run.Exit());
                Assert.InRange(Wav.Seconds(run.Wav()), 1.5, 2.5);
            }
        }

        [Fact]
        public void MuteSilencesChannelA()
        {
            using (var run = new PlayerRun(Tone))
            {
                run.WaitFor("Frames:");
                run.Send("m 1");
                run.WaitFor("muted channels 1");
                Assert.Equal(0, run.Exit());
                short[] after = Wav.Part(run.Wav(), 0.3, 0.9);
                // Every sample from 0.3 to 0.9 s must be equal, so nothing of channel A's tone is
                // left.
                Assert.Equal(after.Min(), after.Max());
            }
        }

        /// <summary>
        /// The other end of a socat pty pair gets, each tick, 255 and then register and value pairs
        /// of the registers that changed; rebuilt, they give every frame in order. The tune has
        /// loopFrame 0: the first entry ends and the next follows, the second loops and plays on.
        /// </summary>
        [Fact]
        public void SerialOutputSendsTheFramesToThePty()
        {
            string link = Path.Combine(Path.GetTempPath(), "ayplayer-tty-" + Guid.NewGuid().ToString("N"));
            // socat links two ptys and names them with symlinks ending in 0 and 1. The program
            // writes to the 0 end, and this test reads the 1 end.
            var socat = Process.Start("socat", "pty,raw,echo=0,link=" + link + "0 pty,raw,echo=0,link=" + link + "1");
            var received = new MemoryStream();
            try
            {
                var deadline = DateTime.Now.AddSeconds(5);
                // The symlink appears only once socat is up, so opening it any earlier would fail.
                while (!File.Exists(link + "1") && DateTime.Now < deadline)
                {
                    Thread.Sleep(20);
                }
                var other = new FileStream(link + "1", FileMode.Open, FileAccess.Read);
                var reader = new Thread(() =>
                {
                    try
                    {
                        // CopyTo runs until the pty closes. The IOException raised when socat is
                        // killed only ends the copy.
                        other.CopyTo(received);
                    }
                    catch (IOException)
                    {
                    }
                });
                reader.IsBackground = true;
                reader.Start();
                using (var run = new PlayerRun("--device", link + "0", Tone, Tone))
                {
                    run.WaitFor("Frames:");
                    // The second frame line appears when the second entry starts, after the first
                    // has played out, so loop is turned on for the second entry only.
                    run.WaitFor("Frames:");
                    run.Send("l");
                    run.WaitFor("loop on");
                    Thread.Sleep(1500);
                    Assert.False(run.HasExited);
                    run.Send("q");
                    Assert.Equal(0, run.Exit());
                }
                // Gives the last bytes time to pass through socat before it is killed.
                Thread.Sleep(200);
            }
            finally
            {
                socat.Kill();
                socat.WaitForExit();
            }

            List<int> frames = Rebuild(received.ToArray());
            for (int i = 1; i < frames.Count; i++)
            {
                // Frame numbers go up by one, or restart at 0 for a new entry or a loop.
                Assert.True(frames[i] == frames[i - 1] + 1 || frames[i] == 0, "frame " + frames[i] + " after " + frames[i - 1]);
            }
            Assert.True(frames.Count(f => f == 49) >= 2, "both entries reach their last frame");
            Assert.NotEqual(49, frames.Last());
            // With frames 0 to 49, 0 to 49, then 0 to 3, the last 49 is at index 99 and the last 0
            // at index 100, which is above 50. Two entries without a loop put the last 0 at index
            // 50, which fails the check.
            Assert.True(frames.LastIndexOf(0) > frames.LastIndexOf(49) - 49, "the second entry loops");
        }

        /// <summary>
        /// Parses the stream as 255, then register and value pairs, and gives the frame number of
        /// the registers at each 255 and each time register 11 (the last one that changes in a
        /// frame) is sent, once each. Every rebuilt frame must hold tone.vtx's registers.
        /// </summary>
        private static List<int> Rebuild(byte[] stream)
        {
            var regs = new byte[14];
            var frames = new List<int>();
            for (int i = 0; i < stream.Length; i++)
            {
                // A 255 marks a tick. Any other byte is a register number, and the byte after it
                // is that register's value.
                bool marker = stream[i] == 255;
                if (!marker)
                {
                    Assert.True(stream[i] < 14 && i + 1 < stream.Length, "register byte " + stream[i]);
                    regs[stream[i]] = stream[++i];
                }
                // Volume A at 0 with mixer 63, which turns off every tone and all noise, marks
                // silence. Such states are skipped because the register check below would reject
                // them.
                bool silent = regs[8] == 0 && regs[7] == 63;
                // stream[i - 1] is the register number just applied, so writing register 11 counts
                // as the end of a frame. A frame number equal to the last one recorded is not
                // added again.
                if ((marker || stream[i - 1] == 11) && !silent && (frames.Count == 0 || frames.Last() != regs[11]))
                {
                    // Period 0x100 on A, mixer 0x3E with only tone A on, volume A at 15, and
                    // register 11 holding the frame number.
                    Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0x3E, 15, 0, 0, regs[11] }, regs.Take(12).ToArray());
                    frames.Add(regs[11]);
                }
            }
            return frames;
        }
    }
}
