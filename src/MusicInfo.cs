namespace AYPlayer
{
    /// <summary>
    /// What a reader tells of a tune: its texts, its frame count, loop frame and frame rate, and the
    /// chip it was written for. clear() empties every field before a read.
    /// </summary>
    internal class MusicInfo
    {
        #region Fields

        public string Title;

        public string Artist;

        public string Comments;

        public string Prog;

        public string Editor;

        public string error_string;

        public int songs;

        public int frameCount;

        public int loopFrame;

        public int frate;

        public int year;

        public uint chiptype;

        public uint freq;

        public byte stereo;

        public bool filled;

        public bool patterninfo;

        #endregion

        #region Public Methods and Operators

        public void clear()
        {
            Title = "";
            Artist = "";
            Comments = "";
            Prog = "";
            Editor = "";
            error_string = "";
            songs = 0;
            frameCount = 0;
            loopFrame = 0;
            frate = 0;
            year = 0;
            chiptype = 0;
            freq = 0;
            stereo = 0;
            filled = false;
            patterninfo = false;
        }

        #endregion
    }
}
