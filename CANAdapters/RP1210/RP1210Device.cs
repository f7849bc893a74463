/*
 * Finds RP1210 devices from the Windows INI files: first the vendor list in RP121032.ini, then
 * each vendor's own INI. A device is returned when its DeviceID appears in the Devices list of a
 * ProtocolInformation section whose ProtocolString matches the protocol's name, ignoring case. A
 * vendor whose INI file is absent is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CANAdapters.RP1210
{
    public class RP1210Device
    {
        /// <summary>
        /// Lists the devices of every vendor named in RP121032.ini that support the protocol.
        /// </summary>
        public static IEnumerable<RP1210DeviceInfo> FindAvailableDevices(RP1210Protocol protocol)
        {
            string winDir = WinAPI.GetSystemWindowsDirectory();
            var devices = new List<RP1210DeviceInfo>();
            // A missing RP121032.ini, RP1210Support section or APIImplementations key throws
            // instead of giving an empty list.
            var support = ReadIni(Path.Combine(winDir, "RP121032.ini"))["RP1210Support"];
            // "A, B," yields vendors A and B; the blank entry after the trailing comma is dropped.
            foreach (string vendor in support["APIImplementations"].Split(',').Select(x => x.Trim()).Where(x => x != ""))
            {
                string vendorIni = Path.Combine(winDir, vendor + ".ini");
                if (!File.Exists(vendorIni))
                    continue;
                var ini = ReadIni(vendorIni);

                // Each ProtocolInformation section names the devices that support its protocol.
                var supported = new HashSet<string>();
                foreach (var section in ini.Where(x => x.Key.StartsWith("ProtocolInformation", StringComparison.OrdinalIgnoreCase)))
                {
                    string protocolString, ids;
                    if (section.Value.TryGetValue("ProtocolString", out protocolString) && protocolString.Trim().Equals(protocol.ToString(), StringComparison.OrdinalIgnoreCase)
                        && section.Value.TryGetValue("Devices", out ids))
                        supported.UnionWith(ids.Split(',').Select(x => x.Trim()));
                }

                foreach (var section in ini.Where(x => x.Key.StartsWith("DeviceInformation", StringComparison.OrdinalIgnoreCase)))
                {
                    string id;
                    if (!section.Value.TryGetValue("DeviceID", out id) || !supported.Contains(id.Trim()))
                        continue;
                    string name, description;
                    section.Value.TryGetValue("DeviceName", out name);
                    section.Value.TryGetValue("DeviceDescription", out description);
                    // short.Parse throws on a DeviceID that is not a number, which ends the whole
                    // search.
                    devices.Add(new RP1210DeviceInfo { Vendor = vendor, DeviceID = short.Parse(id), DeviceName = name, DeviceDescription = description });
                }
            }
            return devices;
        }

        /// <summary>
        /// Section names and keys compare ignoring case. A repeated section header replaces the
        /// earlier section, a repeated key keeps its last value, and lines before the first header
        /// are ignored.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // The line is split at the first '=', so "a=b=c" gives key a the value "b=c";
                // lines starting with ';' are skipped.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    ini[line.Substring(1, line.Length - 2).Trim()] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (section != null && line.Contains("=") && !line.StartsWith(";"))
                    section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return ini;
        }
    }
}
