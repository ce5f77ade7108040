// Stand-in for the TV server's log: each formatted line goes to the console.
using System;

namespace TvLibrary.Log
{
    public static class Log
    {
        public static void Debug(string format, params object[] args)
        {
            Console.WriteLine("[Debug] " + format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Console.WriteLine("[Error] " + format, args);
        }
    }
}
