// Stand-in for the DoubanFM.Bass audio engine: the error of an engine that cannot start.
using System;

namespace DoubanFM.Bass
{
    public class BassInitializationFailureException : Exception
    {
        public BassInitializationFailureException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
