// Stand-in for NAudio's WaveOut, the sound card: NAudio's own WaveOut needs Windows' winmm, and
// these machines have no sound card. Play pulls the provider at the real-time rate of its
// WaveFormat on a background thread and writes what it pulls into a WAV file (the path in the
// AYPLAYER_WAV environment variable, else waveout.wav). The file stays open for the whole run of
// the program, so that play, pause and play again give one recording.
namespace NAudio.Wave
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    public class WaveOut : IDisposable
    {
        #region Fields

        private static readonly object writerLock = new object();

        private static WaveFileWriter writer;

        private static string writerPath;

        private IWaveProvider provider;

        private Thread thread;

        private volatile bool stopping;

        private volatile PlaybackState state = PlaybackState.Stopped;

        #endregion

        #region Public Properties

        public int DeviceNumber { get; set; }

        public float Volume { get; set; } = 1f;

        public PlaybackState PlaybackState
        {
            get
            {
                return state;
            }
        }

        #endregion

        #region Public Methods and Operators

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            if (state == PlaybackState.Playing)
            {
                return;
            }

            stopping = false;
            state = PlaybackState.Playing;
            thread = new Thread(Pump);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Returns once the thread that pulls the provider has stopped.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            if (thread != null)
            {
                thread.Join();
                thread = null;
            }

            state = PlaybackState.Stopped;
        }

        public void Dispose()
        {
            Stop();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Pulls 10 ms of sound at a time and keeps to the real-time rate of the format.
        /// </summary>
        private void Pump()
        {
            WaveFormat format = provider.WaveFormat;
            byte[] buffer = new byte[format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign];
            Stopwatch clock = Stopwatch.StartNew();
            long written = 0;
            string path = Environment.GetEnvironmentVariable("AYPLAYER_WAV") ?? "waveout.wav";
            while (!stopping)
            {
                int count = provider.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    break;
                }

                // The provider gives 16-bit samples; the volume scales them as the card would.
                for (int i = 0; i + 1 < count; i += 2)
                {
                    short sample = (short)(BitConverter.ToInt16(buffer, i) * Volume);
                    buffer[i] = (byte)sample;
                    buffer[i + 1] = (byte)(sample >> 8);
                }

                lock (writerLock)
                {
                    if (writer == null || writerPath != path)
                    {
                        writer?.Dispose();
                        writer = new WaveFileWriter(path, format);
                        writerPath = path;
                    }

                    writer.Write(buffer, 0, count);
                    writer.Flush();
                }

                written += count;
                long ahead = (written * 1000 / format.AverageBytesPerSecond) - clock.ElapsedMilliseconds;
                if (ahead > 0)
                {
                    Thread.Sleep((int)ahead);
                }
            }

            state = PlaybackState.Stopped;
        }

        #endregion
    }
}
