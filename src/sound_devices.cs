/*
 * Holds one output device's name, type and device number.
 */
namespace AYPlayer
{
    internal struct sound_devices
    {
        #region Fields

        public string name;

        public int type;

        public int snd_dev_num;

        #endregion
    }
}
