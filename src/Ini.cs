using System;
using System.IO;

namespace Intel.SSR.Formats.Ini
{
    /// <summary>
    /// Reads values from an ini file
    /// </summary>
    public class ini
    {
        #region Fields

        private string path;

        #endregion

        #region Constructors

        /// <summary>
        /// constructor
        /// </summary>
        public ini(string path)
        {
            this.path = path;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the value of key in section, reading the file at each call; names match
        /// whatever their case, and a missing file, section or key reads as "".
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path))
                return "";

            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                else if (inSection && equals > 0 && String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }
            return "";
        }

        #endregion
    }
}
