/*
 * Plays a precomputed buffer of per-frame register values through one of two outputs selected by
 * set_device. Type 0 renders audio with an AYWaveProvider attached to an NAudio WaveOut. Type 1
 * streams register writes over a serial port from a periodic timer. set_device must run before
 * play, because play reads the MusicInfo, register buffer and dictionaries that it stores.
 * prov.frame is the shared play position for both paths, for get_pos and renew_frame. The
 * play_next flags tell the caller to advance to the next track.
 */
namespace AYPlayer
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using NAudio.Wave;

    #endregion

    internal class OutPutDevice
    {
        #region Public Fields

        /// <summary>
        /// Set by a successful play and cleared by stop; the serial tick writes to the port only
        /// while it is true.
        /// </summary>
        public bool is_playing;

        public WaveOut waveOut;

        public AYWaveProvider prov;

        public int new_pos;

        #endregion

        #region Fields

        /// <summary>
        /// One-byte scratch array reused for every register value and terminator byte written to
        /// the port.
        /// </summary>
        private byte[] outputByte;

        /// <summary>
        /// Flat register buffer with 16 bytes per frame; register i of frame n is at n * 16 + i,
        /// and only indexes 0 to 13 are read here.
        /// </summary>
        private byte[] output;

        /// <summary>
        /// 0 selects the WaveOut path and 1 the serial path; any other value makes play, stop and
        /// pause do nothing device-specific.
        /// </summary>
        private int device_type;

        /// <summary>
        /// WaveOut device number, used only by type 0.
        /// </summary>
        private int device_num;

        private SerialPort sp;

        private bool loop_val;

        private MusicInfo mi;

        private Dictionary<int, ushort> ayregs;

        private Dictionary<int, byte> beeper;

        /// <summary>
        /// Serial port name, used only by type 1.
        /// </summary>
        private string device_name = "";

        private Timer timer1;

        /// <summary>
        /// Last value sent for each register, compared on each tick so unchanged registers can be
        /// skipped; being static, it is shared by every instance.
        /// </summary>
        private static byte[] sndbuf;

        /// <summary>
        /// Forces every register to be sent on the first tick after play, whatever sndbuf holds.
        /// </summary>
        private bool firstbuf;

        private bool play_next;

        /// <summary>
        /// Frames per percent of the track, set in play; for example 3000 frames gives 30.
        /// </summary>
        private double perc;

        /// <summary>
        /// Drives the occasional resend of an unchanged register on the serial path.
        /// </summary>
        private Random rnd;

        #endregion

        #region Constructors and Destructors

        public OutPutDevice()
        {
            outputByte = new byte[1];
            timer1 = new Timer();
            timer1.Tick += timer1_Tick;
            sndbuf = new byte[15];
            prov = new AYWaveProvider();
            prov.reset();
            firstbuf = false;
            loop_val = false;
            play_next = false;
            is_playing = false;
            prov.frame = 0;
            sp = new SerialPort();
            rnd = new Random();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Setting this also updates the provider, so both output paths see the same loop setting.
        /// </summary>
        public bool loop
        {
            get
            {
                return loop_val;
            }

            set
            {
                loop_val = value;
                prov.loop = value;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Converts prov.frame to a percentage clamped to 1 through 100; with perc 30, frame 1500
        /// gives 50 and frame 0 gives 1.
        /// </summary>
        public int get_pos()
        {
            int pos = (int)(prov.frame / perc);
            if (pos > 100)
            {
                pos = 100;
            }

            if (pos <= 0)
            {
                pos = 1;
            }

            return pos;
        }

        /// <summary>
        /// True if either the serial tick or the provider has asked for the next track;
        /// reset_playnext clears only the local flag.
        /// </summary>
        public bool get_playnext()
        {
            return play_next || prov.play_next;
        }

        public void reset_playnext()
        {
            play_next = false;
        }

        /// <summary>
        /// Inverse of get_pos: with perc 30, a position of 50 sets the frame to 1500.
        /// </summary>
        public void renew_frame(int new_pos)
        {
            prov.frame = (int)(new_pos * perc);
        }

        /// <summary>
        /// Returns 0 on success, -1 if WaveOut.Init fails and -2 if the serial port cannot be
        /// opened; an unknown device type also returns 0. The current frame is saved first, so play
        /// resumes from where pause left off.
        /// </summary>
        public int play(float volume, double fr)
        {
            int f = prov.frame;
            perc = mi.frameCount / 100.0;
            for (int i = 0; i < 15; i++)
            {
                sndbuf[i] = 0;
            }

            // Register 7 starts as 63 rather than 0, which matches what mute writes.
            sndbuf[7] = 63;
            // A zero frame rate becomes 1 before it is handed to the provider.
            if (mi.frate == 0)
            {
                mi.frate = 1;
            }

            switch (device_type)
            {
                case 0:
                    // Any existing WaveOut is fully stopped and disposed, so each play builds a
                    // fresh device.
                    if (waveOut != null)
                    {
                        waveOut.Volume = 0f;
                        if (waveOut.PlaybackState != PlaybackState.Stopped)
                        {
                            waveOut.Stop();
                            while (waveOut.PlaybackState != PlaybackState.Stopped)
                            {
                            }
                        }

                        waveOut.Dispose();
                        waveOut = null;
                    }

                    if (waveOut == null)
                    {
                        waveOut = new WaveOut();
                        waveOut.DeviceNumber = device_num;
                        if (mi.freq > 0)
                        {
                            prov.chip_freq = (int)mi.freq;
                        }
                        else
                        {
                            prov.chip_freq = 1773400;
                        }

                        prov.frame_rate = mi.frate;
                        // reset runs before the frame is restored below, so it cannot clear the
                        // resume position.
                        prov.reset();
                        prov.output = output;
                        prov.loopframe = mi.loopFrame;
                        prov.frames_count = mi.frameCount;
                        prov.waveOut = waveOut;
                        prov.ayregs = ayregs;
                        prov.beeper = beeper;
                        bool exc = false;
                        try
                        {
                            waveOut.Init(prov);
                        }
                        catch (Exception)
                        {
                            exc = true;
                        }

                        if (!exc)
                        {
                            waveOut.Volume = 0f;
                            if (waveOut.PlaybackState == PlaybackState.Playing)
                            {
                                waveOut.Stop();
                                while (waveOut.PlaybackState == PlaybackState.Playing)
                                {
                                }
                            }

                            // Restores the saved position after reset so playback resumes there
                            // instead of at the start.
                            prov.frame = f;
                            waveOut.Play();
                            while (waveOut.PlaybackState != PlaybackState.Playing)
                            {
                            }

                            // Volume stays at 0 until the device reports Playing and is only then
                            // raised to the requested level.
                            waveOut.Volume = volume;
                            is_playing = true;
                        }
                        else
                        {
                            // On init failure the new device is released and is_playing is left
                            // untouched.
                            waveOut.Dispose();
                            waveOut = null;
                            return -1;
                        }
                    }

                    break;
                case 1:
                    prov.frames_count = mi.frameCount;
                    sp.PortName = device_name;
                    // 57600 baud, 8 data bits, no parity, one stop bit.
                    sp.BaudRate = 57600;
                    sp.Parity = Parity.None;
                    sp.DataBits = 8;
                    sp.StopBits = StopBits.One;
                    try
                    {
                        sp.Open();
                        // Silences the chip as soon as the port opens, before the first timed
                        // frame.
                        mute();
                    }
                    catch (Exception)
                    {
                        return -2;
                    }

                    firstbuf = true;
                    // The tick interval is fr truncated to whole units, so 20.9 becomes 20.
                    timer1.Period = (int)fr;
                    timer1.Mode = TimerMode.Periodic;
                    timer1.Start();
                    is_playing = true;
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Same teardown as pause, but it also clears is_playing and rewinds to frame 0, so the
        /// next play starts from the beginning.
        /// </summary>
        public void stop()
        {
            switch (device_type)
            {
                case 0:
                    if (is_playing || (waveOut != null && waveOut.PlaybackState == PlaybackState.Playing))
                    {
                        if (waveOut != null)
                        {
                            waveOut.Volume = 0f;
                            waveOut.Stop();
                            while (waveOut.PlaybackState == PlaybackState.Playing)
                            {
                            }

                            waveOut.Dispose();
                            waveOut = null;
                        }
                    }

                    break;
                case 1:
                    if (is_playing)
                    {
                        timer1.Stop();
                        while (timer1.IsRunning)
                        {
                        }

                        mute();
                        closesp();
                    }

                    break;
            }

            is_playing = false;
            prov.frame = 0;
        }

        /// <summary>
        /// Tears down the active output but keeps prov.frame, so a later play continues from the
        /// same frame.
        /// </summary>
        public void pause()
        {
            switch (device_type)
            {
                case 0:
                    if (is_playing || (waveOut != null && waveOut.PlaybackState == PlaybackState.Playing))
                    {
                        if (waveOut != null)
                        {
                            waveOut.Volume = 0f;
                            waveOut.Stop();
                            while (waveOut.PlaybackState == PlaybackState.Playing)
                            {
                            }

                            waveOut.Dispose();
                            waveOut = null;
                        }
                    }

                    break;
                case 1:
                    if (is_playing)
                    {
                        timer1.Stop();
                        while (timer1.IsRunning)
                        {
                        }

                        mute();
                        closesp();
                    }

                    break;
            }
        }

        public void set_device(
            int type,
            string name,
            int dev_num,
            MusicInfo minfo,
            Dictionary<int, ushort> ayregss,
            Dictionary<int, byte> beeperr,
            byte[] outp)
        {
            device_type = type;
            device_name = name;
            device_num = dev_num;
            mi = minfo;
            ayregs = ayregss;
            beeper = beeperr;
            output = outp;
        }

        public int get_type()
        {
            return device_type;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the single byte 255 only when the port is open and ignores write errors; the tick
        /// sends it before each frame.
        /// </summary>
        private void send_term()
        {
            try
            {
                outputByte[0] = 255;
                if (sp.IsOpen)
                {
                    sp.Write(outputByte, 0, 1);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For registers 0 to 13, writes the register index and then its value: 0 for all except
        /// register 7, which gets 63. A terminator byte follows. A failed write skips only that
        /// register.
        /// </summary>
        private void mute()
        {
            if (sp.IsOpen)
            {
                for (int i = 0; i < 14; i++)
                {
                    if (i != 7)
                    {
                        outputByte[0] = 0;
                    }
                    else
                    {
                        outputByte[0] = 63;
                    }

                    try
                    {
                        byte[] reg = { (byte)i };
                        sp.Write(reg, 0, 1);
                        sp.Write(outputByte, 0, 1);
                    }
                    catch (Exception)
                    {
                    }
                }

                send_term();
            }
        }

        /// <summary>
        /// Mutes before closing, so the chip is left silent; close errors are ignored.
        /// </summary>
        private void closesp()
        {
            if (sp.IsOpen)
            {
                mute();
                try
                {
                    sp.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends one frame per tick. A register is written as an index byte then a value byte when
        /// it is the first buffer, when it is register 13, when its value changed, or on a random
        /// 1-in-50 resend. Then the frame advances.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            byte[] reg = new byte[1];
            try
            {
                send_term();
                if (prov.frame < mi.frameCount)
                {
                    for (int i = 0; i <= 13; i++)
                    {
                        if (firstbuf || i == 13 || output[(prov.frame * 16) + i] != sndbuf[i] || rnd.Next(50) == 1)
                        {
                            sndbuf[i] = output[(prov.frame * 16) + i];
                            // A value of 255 in register 13 is recorded in sndbuf but not sent,
                            // and ends the loop for this frame.
                            if (i == 13 && output[(prov.frame * 16) + i] == 255)
                            {
                                break;
                            }

                            // Mute bits 1, 2 and 4 zero the value sent to registers 8, 9 and 10;
                            // sndbuf still keeps the real value.
                            if ((prov.mute_channels & 1) != 0 && i == 8)
                            {
                                outputByte[0] = 0;
                            }
                            else if ((prov.mute_channels & 2) != 0 && i == 9)
                            {
                                outputByte[0] = 0;
                            }
                            else if ((prov.mute_channels & 4) != 0 && i == 10)
                            {
                                outputByte[0] = 0;
                            }
                            else
                            {
                                outputByte[0] = output[(prov.frame * 16) + i];
                            }

                            if (is_playing)
                            {
                                reg[0] = (byte)i;
                                sp.Write(reg, 0, 1);
                                sp.Write(outputByte, 0, 1);
                            }
                        }
                    }

                    firstbuf = false;
                }
            }
            catch (System.IO.IOException)
            {
                // A port error stops playback and the timer, but the frame still advances below.
                is_playing = false;
                timer1.Stop();
                while (timer1.IsRunning)
                {
                }
            }

            // On the last frame, playback jumps back to loopFrame. If loop is off, it also asks for
            // the next track.
            if (prov.frame == mi.frameCount - 1)
            {
                prov.frame = mi.loopFrame;
                if (!loop)
                {
                    play_next = true;
                }
            }
            else
            {
                prov.frame++;
            }

            // A position beyond frameCount restarts at 0 and silences the chip; without loop it
            // also requests the next track.
            if (prov.frame > mi.frameCount)
            {
                prov.frame = 0;
                if (is_playing)
                {
                    mute();
                }

                if (!loop)
                {
                    play_next = true;
                }
            }
        }

        #endregion
    }
}
