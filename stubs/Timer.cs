// Stand-in for the Windows multimedia timer that OutPutDevice's serial output runs on: no NuGet
// package serves one. It is a small working replacement on System.Threading.Timer that, like the
// multimedia timer, runs one tick at a time.
namespace AYPlayer
{
    using System;

    internal enum TimerMode
    {
        OneShot,

        Periodic
    }

    internal class Timer
    {
        #region Fields

        private readonly object tickLock = new object();

        private System.Threading.Timer timer;

        private bool running;

        #endregion

        #region Public Events

        public event EventHandler Tick;

        #endregion

        #region Public Properties

        /// <summary>
        /// Milliseconds between ticks.
        /// </summary>
        public int Period { get; set; }

        public TimerMode Mode { get; set; }

        public bool IsRunning
        {
            get
            {
                return running;
            }
        }

        #endregion

        #region Public Methods and Operators

        public void Start()
        {
            lock (tickLock)
            {
                running = true;
                // This constructor hands the timer itself to OnTimer as its state.
                timer = new System.Threading.Timer(OnTimer);
                timer.Change(Period, Mode == TimerMode.Periodic ? Period : System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Returns once no tick runs any more, unless it is called from inside a tick.
        /// </summary>
        public void Stop()
        {
            running = false;
            lock (tickLock)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A tick that comes while another runs waits for it; one that comes after Stop, or from a
        /// timer that has been replaced, does nothing.
        /// </summary>
        private void OnTimer(object state)
        {
            lock (tickLock)
            {
                if (!running || state != timer)
                {
                    return;
                }

                if (Mode == TimerMode.OneShot)
                {
                    running = false;
                }

                Tick?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
