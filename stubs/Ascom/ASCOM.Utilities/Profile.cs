// Stand-in for the ASCOM platform's ASCOM.Utilities (a Windows host this machine lacks), with only
// what AscomService uses: Util is only looked up, and Profile keeps each driver's values in
// memory, shared by every Profile in the process.
using System.Collections.Concurrent;

namespace ASCOM.Utilities
{
    public class Util
    {
    }

    public class Profile
    {
        private static readonly ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string, string>();

        public string GetValue(string driverId, string name)
        {
            return Values.TryGetValue(driverId + "\n" + name, out string value) ? value : string.Empty;
        }

        public void WriteValue(string driverId, string name, string value)
        {
            Values[driverId + "\n" + name] = value;
        }
    }
}
