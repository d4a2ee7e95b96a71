using System;
using System.IO;
using Intel.SSR.Formats.Ini;

namespace tutilities
{
    /// <summary>
    /// Reads the devices' settings from system.ini in the current directory
    /// </summary>
    public static class SytemINIoperations
    {
        /// <summary>
        /// Returns BAR number bar, written in hex under key BAR&lt;n&gt; of the section named by
        /// the vendor id; 0 when the key is missing.
        /// </summary>
        public static ulong GetBarAsUlong(string vendorId, int bar)
        {
            ini objSystemFile = new ini(Path.Combine(Directory.GetCurrentDirectory(), "system.ini"));
            string strBar = objSystemFile.IniReadValue(vendorId, "BAR" + bar);

            if (strBar == "")
                return 0;
            return Convert.ToUInt64(strBar, 16);
        }
    }

    /// <summary>
    /// Checks values read from system.ini before use
    /// </summary>
    public static class SystemINIChecker
    {
        /// <summary>
        /// Throws when the BAR is not set, else returns it with the four flag bits of a memory
        /// BAR cleared.
        /// </summary>
        public static ulong CheckAndPrepareBarAddress(ulong barAddr)
        {
            if (barAddr == 0)
                throw new Exception("BAR is not set in system.ini");
            return barAddr & ~0xFUL;
        }
    }
}
