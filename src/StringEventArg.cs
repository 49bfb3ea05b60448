using System;

namespace Peldevia.Driver
{
    /// <summary>
    /// Carries the name of the port that was opened or closed.
    /// </summary>
    public class StringEventArg : EventArgs
    {
        public string Data;

        public StringEventArg(string data)
        {
            Data = data;
        }
    }
}
