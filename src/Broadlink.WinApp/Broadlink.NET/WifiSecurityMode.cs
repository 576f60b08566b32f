/*
 * Pairs each numeric Wi-Fi security mode with a display name. GetList is an instance method that
 * builds a new five-entry list with ids 0 to 4.
 */
using System.Collections.Generic;

namespace Broadlink.NET
{
    public class WifiSecurityMode
    {
        public int ModeId { get; set; }
        public string ModeName { get; set; }

        public List<WifiSecurityMode> GetList()
        {
            return new List<WifiSecurityMode>
            {
                new WifiSecurityMode { ModeId = 0, ModeName = "None" },
                new WifiSecurityMode { ModeId = 1, ModeName = "WEP" },
                new WifiSecurityMode { ModeId = 2, ModeName = "WPA1" },
                new WifiSecurityMode { ModeId = 3, ModeName = "WPA2" },
                new WifiSecurityMode { ModeId = 4, ModeName = "WPA1/2" }
            };
        }
    }
}
