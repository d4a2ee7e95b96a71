using System;

namespace stlibs
{
    /// <summary>
    /// Logger writing one line to the console per message
    /// </summary>
    public class stlibs
    {
        /// <summary>
        /// write log info
        /// </summary>
        public void wtinfo(string message)
        {
            Console.WriteLine("INFO: " + message);
        }

        /// <summary>
        /// write log error
        /// </summary>
        public void wterror(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }

        /// <summary>
        /// write log warning
        /// </summary>
        public void wtwarning(string message)
        {
            Console.WriteLine("WARNING: " + message);
        }

        /// <summary>
        /// write log debug
        /// </summary>
        public void wtdebug(string message)
        {
            Console.WriteLine("DEBUG: " + message);
        }
    }
}
