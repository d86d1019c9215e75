namespace AYPlayer
{
    #region

    using System;
    using System.Collections.Generic;
    using NAudio.Wave;

    #endregion

    /// <summary>
    /// Emulates the AY-3-8910 and renders a tune's register frames as 16-bit mono PCM at 44100 Hz
    /// for NAudio. Each frame of output holds registers 0 to 13 (14 and 15 are not chip registers);
    /// a 0xFF in register 13's slot means it was not written that frame. When ayregs holds the
    /// tune's register writes, each write is applied at its own time instead of once a frame.
    /// </summary>
    internal class AYWaveProvider : IWaveProvider
    {
        #region Constants

        private const int SampleRate = 44100;

        #endregion

        #region Public Fields

        public int chip_freq = 1773400;

        public int frame_rate = 50;

        public int frames_count;

        public int loopframe;

        public bool loop;

        public byte[] output;

        /// <summary>
        /// Set once the last frame has played with loop off. The output then stays silent.
        /// </summary>
        public bool play_next;

        /// <summary>
        /// Bits 0, 1 and 2 silence channels A, B and C.
        /// </summary>
        public int mute_channels;

        /// <summary>
        /// Register writes by time: the key is CPU T-states since the tune's first chip write, at a
        /// CPU clock of twice chip_freq; the value is register | value &lt;&lt; 8.
        /// </summary>
        public Dictionary<int, ushort> ayregs;

        public Dictionary<int, byte> beeper;

        public WaveOut waveOut;

        #endregion

        #region Fields

        /// <summary>
        /// The logarithmic volume table: each level is 3 dB below the next, and level 0 is silent.
        /// </summary>
        private static readonly double[] volumes = new double[16];

        private readonly object sync = new object();

        private readonly WaveFormat waveFormat = new WaveFormat(SampleRate, 16, 1);

        private readonly byte[] regs = new byte[14];

        private readonly int[] toneCounter = new int[3];

        private readonly bool[] toneHigh = new bool[3];

        private int noiseCounter;

        /// <summary>
        /// The 17-bit noise shift register. Bit 0 is the noise output.
        /// </summary>
        private int noiseShift;

        private int envCounter;

        private int envStep;

        private bool envAttack;

        private bool envHolding;

        private int envHoldLevel;

        /// <summary>
        /// Chip clocks that have not yet made a tick, times 8 * SampleRate. One tick is 8 chip clocks,
        /// half a period of the highest tone.
        /// </summary>
        private long tickPhase;

        private int cur_frame;

        private bool seek;

        /// <summary>
        /// CPU T-states since the start of the tune. A frame lasts 2 * chip_freq / frame_rate.
        /// </summary>
        private double tstates;

        private List<int> writeTimes;

        private int nextWrite;

        #endregion

        #region Constructors and Destructors

        static AYWaveProvider()
        {
            for (int i = 1; i < 16; i++)
            {
                volumes[i] = Math.Pow(2, (i - 15) / 2.0);
            }
        }

        #endregion

        #region Public Properties

        public WaveFormat WaveFormat
        {
            get
            {
                return waveFormat;
            }
        }

        /// <summary>
        /// The frame being played. Setting it seeks: play goes on from the start of that frame.
        /// </summary>
        public int frame
        {
            get
            {
                return cur_frame;
            }

            set
            {
                lock (sync)
                {
                    cur_frame = value;
                    seek = true;
                }
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// A silent chip at frame 0.
        /// </summary>
        public void reset()
        {
            lock (sync)
            {
                Array.Clear(regs, 0, regs.Length);
                regs[7] = 0x3F;
                Array.Clear(toneCounter, 0, 3);
                Array.Clear(toneHigh, 0, 3);
                noiseCounter = 0;
                noiseShift = 1;
                restart_envelope();
                tickPhase = 0;
                tstates = 0;
                cur_frame = 0;
                seek = true;
                play_next = false;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                for (int i = 0; i + 1 < count; i += 2)
                {
                    short sample = next_sample();
                    buffer[offset + i] = (byte)sample;
                    buffer[offset + i + 1] = (byte)(sample >> 8);
                }
            }

            return count;
        }

        #endregion

        #region Methods

        private short next_sample()
        {
            if (output == null || play_next || frame_rate <= 0)
            {
                return 0;
            }

            bool timed = ayregs != null && ayregs.Count > 0;
            double frameLength = 2.0 * chip_freq / frame_rate;
            if (seek)
            {
                go_to_frame(timed, frameLength);
            }

            if (timed)
            {
                while (nextWrite < writeTimes.Count && writeTimes[nextWrite] <= tstates)
                {
                    ushort write = ayregs[writeTimes[nextWrite++]];
                    set_register(write & 0xFF, (byte)(write >> 8));
                }
            }

            double level = 0;
            int ticks = 0;
            tickPhase += chip_freq;
            while (tickPhase >= 8L * SampleRate)
            {
                tickPhase -= 8L * SampleRate;
                tick();
                level += mix();
                ticks++;
            }

            level = ticks > 0 ? level / ticks : mix();
            tstates += 2.0 * chip_freq / SampleRate;
            if (tstates >= (cur_frame + 1) * frameLength)
            {
                cur_frame++;
                if (cur_frame >= frames_count)
                {
                    if (loop)
                    {
                        cur_frame = loopframe;
                        seek = true;
                    }
                    else
                    {
                        play_next = true;
                    }
                }
                else if (!timed)
                {
                    load_frame(cur_frame);
                }
            }

            return (short)(level * 10922);
        }

        /// <summary>
        /// Takes the registers of output's frame; with timed writes, goes on from the first write at
        /// or after that frame's time.
        /// </summary>
        private void go_to_frame(bool timed, double frameLength)
        {
            seek = false;
            tstates = cur_frame * frameLength;
            load_frame(cur_frame);
            if (timed)
            {
                writeTimes = new List<int>(ayregs.Keys);
                writeTimes.Sort();
                nextWrite = writeTimes.BinarySearch((int)Math.Ceiling(tstates));
                if (nextWrite < 0)
                {
                    nextWrite = ~nextWrite;
                }
            }
        }

        private void load_frame(int f)
        {
            for (int r = 0; r < 14; r++)
            {
                byte value = output[(f * 16) + r];
                if (r != 13 || value != 0xFF)
                {
                    set_register(r, value);
                }
            }
        }

        private void set_register(int r, byte value)
        {
            if (r < 14)
            {
                regs[r] = value;
                if (r == 13)
                {
                    restart_envelope();
                }
            }
        }

        private void restart_envelope()
        {
            envCounter = 0;
            envStep = 0;
            envAttack = (regs[13] & 4) != 0;
            envHolding = false;
        }

        /// <summary>
        /// One tick of 8 chip clocks: a tone output flips every period ticks, the noise shifts every
        /// 2 * period ticks, and the envelope steps every 2 * period ticks (16 steps a cycle).
        /// </summary>
        private void tick()
        {
            for (int ch = 0; ch < 3; ch++)
            {
                int period = Math.Max(1, regs[ch * 2] | ((regs[(ch * 2) + 1] & 15) << 8));
                if (++toneCounter[ch] >= period)
                {
                    toneCounter[ch] = 0;
                    toneHigh[ch] = !toneHigh[ch];
                }
            }

            if (++noiseCounter >= 2 * Math.Max(1, regs[6] & 31))
            {
                noiseCounter = 0;
                noiseShift = (noiseShift >> 1) | (((noiseShift ^ (noiseShift >> 3)) & 1) << 16);
            }

            if (++envCounter >= 2 * Math.Max(1, regs[11] | (regs[12] << 8)))
            {
                envCounter = 0;
                step_envelope();
            }
        }

        /// <summary>
        /// Register 13's bits: 8 continue, 4 attack, 2 alternate, 1 hold. Without continue the
        /// envelope ends at 0; with hold it stays at its last level, or the other end with
        /// alternate.
        /// </summary>
        private void step_envelope()
        {
            if (envHolding || ++envStep <= 15)
            {
                return;
            }

            int shape = regs[13] & 15;
            if ((shape & 8) == 0)
            {
                envHolding = true;
                envHoldLevel = 0;
            }
            else if ((shape & 1) != 0)
            {
                envHolding = true;
                envHoldLevel = envAttack ^ ((shape & 2) != 0) ? 15 : 0;
            }
            else
            {
                if ((shape & 2) != 0)
                {
                    envAttack = !envAttack;
                }

                envStep = 0;
            }
        }

        /// <summary>
        /// The sum of the three channels, each 0 to 1. A channel sounds while both its tone and its
        /// noise are high or switched off in the mixer (register 7).
        /// </summary>
        private double mix()
        {
            double level = 0;
            int envelope = envHolding ? envHoldLevel : (envAttack ? envStep : 15 - envStep);
            for (int ch = 0; ch < 3; ch++)
            {
                bool tone = toneHigh[ch] || ((regs[7] >> ch) & 1) != 0;
                bool noise = (noiseShift & 1) != 0 || ((regs[7] >> (ch + 3)) & 1) != 0;
                if (tone && noise && ((mute_channels >> ch) & 1) == 0)
                {
                    level += volumes[(regs[8 + ch] & 16) != 0 ? envelope : regs[8 + ch] & 15];
                }
            }

            return level;
        }

        #endregion
    }
}
