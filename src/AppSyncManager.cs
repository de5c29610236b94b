/*
 * Holds a list of app versions, each tagged with an integer OS code, a version string and a zip
 * file name. GetOSVersion returns the first entry whose OS is 1, or null when none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Newtonsoft.Json.Converters;

namespace EvvoMex.Shared
{
    public class AppSyncManager
    {
        public string id { get; set; }
        public List<AppVersion> Versions { get; set; } = new List<AppVersion>();
        public AppVersion GetOSVersion
        {
            get
            {
                int OS = 1;
                return Versions.FirstOrDefault(v => v.OS == OS);
            }
        }
    }
    public class AppVersion
    {
        public int OS { get; set; }
        public string Version { get; set; }
        public string ZipFileName { get; set; }
    }
}
