/*
 * Holds one state record (timestamp, state name, description, local and remote address) and builds
 * it from one comma-separated text line.
 */
using System;
using System.Globalization;

namespace ZenteTia.VPNTool
{
    public class OvpnState
    {
        public DateTime Time { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalIp { get; set; }
        public string RemoteIp { get; set; }

        public OvpnState(DateTime time, string name, string description, string localIp, string remoteIp)
        {
            Time = time;
            Name = name;
            Description = description;
            LocalIp = localIp;
            RemoteIp = remoteIp;
        }
        /// <summary>
        /// Parse throws ArgumentNullException on null, IndexOutOfRangeException for fewer than five
        /// fields and FormatException for a non-integer first field; fields after the fifth are
        /// ignored.
        /// </summary>
        public static OvpnState Parse(string line)
        {
            if (line == null)
            {
                throw new ArgumentNullException("line");
            }

            string[] tokens = line.Split(',');
            // The first field is whole seconds added to midnight 1970-01-01, so "90" gives
            // 00:01:30 on that day; the other fields lose leading and trailing spaces only, not
            // tabs.
            return new OvpnState(new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(Int32.Parse(tokens[0], CultureInfo.InvariantCulture)), tokens[1].Trim(' '),
                tokens[2].Trim(' '), tokens[3].Trim(' '), tokens[4].Trim(' '));
        }
    }
}
