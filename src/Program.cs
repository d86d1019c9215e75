/*
 * Builds a list of outputs (the sound card, then each port name SerialPort reports) and splits the
 * command line into an optional --device choice and tune files. Each .ay file becomes one entry
 * per song. A background thread queues each typed line, while the main thread plays the entries in
 * order through one OutPutDevice. It checks the queue every 10 ms until get_playnext turns true or
 * an "n" command moves on. read picks a reader by extension and fills the MusicInfo, the register
 * frames and, for .ay, the timed writes that set_device hands to the player.
 */
namespace AYPlayer
{
    #region

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;

    #endregion

    /// <summary>
    /// The start: plays the tune files given on the command line, one after another, on the sound
    /// card or on an AY chip at a serial port, and takes typed commands on standard input.
    /// </summary>
    internal class Program
    {
        #region Methods

        private static int Main(string[] args)
        {
            // The sound card is entry 0, so it is the output when no --device is given; serial
            // ports follow it with type 1.
            var devices = new List<sound_devices>();
            devices.Add(new sound_devices { name = "soundcard", type = 0, snd_dev_num = 0 });
            foreach (string port in SerialPort.GetPortNames())
            {
                devices.Add(new sound_devices { name = port, type = 1, snd_dev_num = 0 });
            }

            sound_devices device = devices[0];
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing --device with no name after it fails the bounds test and is taken as
                // a file name.
                if (args[i] == "--device" && i + 1 < args.Length)
                {
                    string name = args[++i];
                    device = devices.Find(d => d.name == name);
                    if (device.name == null)
                    {
                        // A name that is no entry's is taken as a serial port's, such as a pty.
                        device = new sound_devices { name = name, type = 1, snd_dev_num = 0 };
                    }
                }
                else
                {
                    files.Add(args[i]);
                }
            }

            // With no files the program prints usage and the outputs it found, then exits with 0.
            if (files.Count == 0)
            {
                Console.WriteLine("Usage: AYPlayer [--device NAME] FILE...");
                Console.WriteLine("Commands: p pause/resume, s stop, g N go to N%, l loop, m N mute channel N, n next, q quit");
                Console.WriteLine("Outputs:");
                foreach (sound_devices d in devices)
                {
                    Console.WriteLine("  " + d.name + (d.type == 0 ? " (sound card)" : " (serial AY)"));
                }

                return 0;
            }

            // An .ay file gives one entry per song.
            var entries = new List<KeyValuePair<string, int>>();
            foreach (string file in files)
            {
                // Only .ay files can give more than one entry: a.ay with 3 songs and b.pt3 give
                // (a.ay,0), (a.ay,1), (a.ay,2), (b.pt3,0).
                int songs = Path.GetExtension(file).ToLowerInvariant() == ".ay" ? new FileAY().count(file) : 1;
                for (int song = 0; song < songs; song++)
                {
                    entries.Add(new KeyValuePair<string, int>(file, song));
                }
            }

            var commands = new ConcurrentQueue<string>();
            // The thread is a background thread, so a ReadLine still blocked when Main returns
            // does not keep the process alive. End of input ends its loop.
            var input = new Thread(
                () =>
                    {
                        string line;
                        while ((line = Console.In.ReadLine()) != null)
                        {
                            commands.Enqueue(line.Trim());
                        }
                    });
            input.IsBackground = true;
            input.Start();

            // One player is reused for every entry, while each entry gets its own MusicInfo,
            // register writes and frame buffer.
            var player = new OutPutDevice();
            foreach (KeyValuePair<string, int> entry in entries)
            {
                var minfo = new MusicInfo();
                var ayregs = new Dictionary<int, ushort>();
                byte[] output = null;
                // An entry that can't be read is skipped; read has already printed why.
                if (!read(entry.Key, entry.Value, minfo, ref output, ayregs))
                {
                    continue;
                }

                Console.WriteLine("Title: " + minfo.Title);
                Console.WriteLine("Artist: " + minfo.Artist);
                Console.WriteLine("Frames: " + minfo.frameCount + " at " + minfo.frate + " Hz");
                player.set_device(device.type, device.name, device.snd_dev_num, minfo, ayregs, new Dictionary<int, byte>(), output);
                // The second argument is the milliseconds per frame, 1000 / frate: 20 at 50 Hz. A
                // negative result ends the program with exit code 1.
                if (player.play(1f, 1000.0 / minfo.frate) < 0)
                {
                    Console.WriteLine("Can't play on " + device.name);
                    return 1;
                }

                string state = "playing";
                // After "s" the loop keeps running, because only the end of the tune or "n" leaves
                // it; "p" then calls play again.
                while (!player.get_playnext())
                {
                    string command;
                    if (!commands.TryDequeue(out command))
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    // A second word that isn't an integer drops the whole line, and without one n
                    // stays 0. So "g 50" gives n = 50, while "g x" is ignored.
                    string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int n = 0;
                    if (words.Length == 0 || (words.Length > 1 && !int.TryParse(words[1], out n)))
                    {
                        continue;
                    }

                    switch (words[0])
                    {
                        case "p":
                            // From paused or stopped, state becomes "playing" only when play
                            // returns 0.
                            if (state == "playing")
                            {
                                player.pause();
                                state = "paused";
                            }
                            else if (player.play(1f, 1000.0 / minfo.frate) == 0)
                            {
                                state = "playing";
                            }

                            break;
                        case "s":
                            player.stop();
                            state = "stopped";
                            break;
                        case "g":
                            // n is passed as typed; the usage text calls it a percentage.
                            player.renew_frame(n);
                            break;
                        case "l":
                            player.loop = !player.loop;
                            Console.WriteLine("loop " + (player.loop ? "on" : "off"));
                            break;
                        case "m":
                            if (n >= 1 && n <= 3)
                            {
                                // "m 2" flips bit 1 of the provider's mute mask. Numbers outside 1
                                // to 3 change nothing and only print the mask.
                                player.prov.mute_channels ^= 1 << (n - 1);
                            }

                            Console.WriteLine("muted channels " + player.prov.mute_channels);
                            break;
                        case "n":
                            player.stop();
                            state = "next";
                            break;
                        case "q":
                            player.stop();
                            return 0;
                    }

                    // Any command word reaches this line, known or not, except "q", which has
                    // returned.
                    Console.WriteLine(state + " at " + player.get_pos() + "%");
                    if (state == "next")
                    {
                        break;
                    }
                }

                // Stopping and clearing the end flag here lets the next entry start on the same
                // player without the previous end flag set.
                player.stop();
                player.reset_playnext();
            }

            return 0;
        }

        /// <summary>
        /// Reads one entry with the reader that its extension names. Prints why and returns false
        /// when there is nothing to play.
        /// </summary>
        private static bool read(string file, int song, MusicInfo minfo, ref byte[] output, Dictionary<int, ushort> ayregs)
        {
            BinaryReader br;
            try
            {
                // A file that can't be opened is reported with the exception's message.
                br = new BinaryReader(File.OpenRead(file));
            }
            catch (Exception e)
            {
                Console.WriteLine("Can't open " + file + ": " + e.Message);
                return false;
            }

            bool ok;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".ay":
                    ok = new FileAY().read(ref br, ref minfo, ref output, song, ref ayregs);
                    break;
                case ".pt3":
                    ok = new FilePT().read(ref br, ref output, ref minfo, 3);
                    break;
                case ".pt2":
                    ok = new FilePT().read(ref br, ref output, ref minfo, 2);
                    break;
                case ".pt1":
                    ok = new FilePT1().read(ref br, ref output, ref minfo);
                    break;
                case ".stc":
                    ok = new FileSTC().read(ref br, ref output, ref minfo);
                    break;
                case ".stp":
                    ok = new FileSTP().read(ref br, ref output, ref minfo);
                    break;
                case ".ftc":
                    ok = new FileFTC().read(ref br, ref output, ref minfo);
                    break;
                case ".fls":
                    ok = new FileFLS().read(ref br, ref output, ref minfo);
                    break;
                case ".fxm":
                    ok = new FileFXM().read(ref br, ref output, ref minfo);
                    break;
                case ".gtr":
                    ok = new FileGTR().read(ref br, ref output, ref minfo);
                    break;
                case ".psm":
                    ok = new FilePSM().read(ref br, ref output, ref minfo);
                    break;
                case ".vtx":
                    ok = new FileVTX().read(ref br, ref output, ref minfo);
                    break;
                default:
                    // Only this branch closes the reader itself, since no reader takes it.
                    br.Close();
                    Console.WriteLine("Not a tune file: " + file);
                    return false;
            }

            // A reader that reports success but gives no frames is treated as a failure too.
            if (!ok || minfo.frameCount == 0)
            {
                Console.WriteLine(file + ": " + minfo.error_string);
                return false;
            }

            return true;
        }

        #endregion
    }
}
