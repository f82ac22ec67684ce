// Stand-in for the maker's Intel.Tools.DeviceManager library (the real one can't be had): reads
// an INF file's sections as the documented INF format lays them out, its DriverVer, and whether
// the models decorations of its [Manufacturer] section allow a given OS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Intel.Tools.DeviceManager
{
    /// <summary>Windows' product types, as OSVERSIONINFOEX names them.</summary>
    public enum OSProductType
    {
        Unknown = 0,
        Workstation = 1,
        DomainController = 2,
        Server = 3,
    }

    /// <summary>The [Version] section's DriverVer: a date and a four-part version.</summary>
    public class DriverVersion
    {
        public DriverVersion(DateTime date, Version version)
        {
            Date = date;
            Version = version;
        }

        public DateTime Date { get; private set; }
        public Version Version { get; private set; }

        /// <summary>Parses "mm/dd/yyyy,w.x.y.z"; null for anything else.</summary>
        public static DriverVersion Parse(string driverVer)
        {
            var parts = driverVer?.Split(',').Select(part => part.Trim()).ToArray();
            if (parts == null || parts.Length != 2
                || !DateTime.TryParseExact(parts[0], new[] { "MM/dd/yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || !Version.TryParse(parts[1], out var version))
            {
                return null;
            }
            return new DriverVersion(date, version);
        }

        public override string ToString() => Version.ToString();
    }

    public class InfFile : IDisposable
    {
        private readonly Dictionary<string, List<string>> _Sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public InfFile(string path)
        {
            Path = path;
            List<string> section = null;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = StripComment(rawLine).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!_Sections.TryGetValue(name, out section))
                    {
                        _Sections[name] = section = new List<string>();
                    }
                }
                else if (section != null)
                {
                    section.Add(line);
                }
            }
            Version = DriverVersion.Parse(GetValue("Version", "DriverVer"));
        }

        public string Path { get; private set; }

        /// <summary>The DriverVer of the [Version] section; null when it is missing or malformed.</summary>
        public DriverVersion Version { get; private set; }

        /// <summary>The value of a "key = value" line, with %strkey% tokens taken from [Strings].</summary>
        public string GetValue(string section, string key)
        {
            if (!_Sections.TryGetValue(section, out var lines))
            {
                return null;
            }
            foreach (var line in lines)
            {
                var equals = line.IndexOf('=');
                if (equals > 0 && String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return ExpandStrings(line.Substring(equals + 1).Trim());
                }
            }
            return null;
        }

        /// <summary>
        /// True when a [Manufacturer] entry has a models section for that OS: an undecorated models
        /// section serves x86 only, as non-x86 platforms need a platform decoration, and a decoration
        /// NT[Architecture][.[OSMajorVersion][.[OSMinorVersion][.[ProductType]...]]] serves an NT
        /// OS of that architecture whose version is at least the one named and whose product type
        /// is the one named. An INF with no [Manufacturer] section installs on any OS.
        /// </summary>
        public bool IsInstallableOnOS(bool isNT, string architecture, Version osVersion, OSProductType productType)
        {
            if (!_Sections.TryGetValue("Manufacturer", out var entries))
            {
                return true;
            }
            var platform = NormalizeArchitecture(architecture);
            foreach (var entry in entries)
            {
                var equals = entry.IndexOf('=');
                var fields = (equals < 0 ? entry : entry.Substring(equals + 1)).Split(',').Select(field => field.Trim()).ToArray();
                if (platform == "x86" && (fields.Length == 1 || _Sections.ContainsKey(fields[0])))
                {
                    return true;
                }
                if (isNT && fields.Skip(1).Any(decoration => DecorationAllows(decoration, platform, osVersion, productType)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DecorationAllows(string decoration, string platform, Version osVersion, OSProductType productType)
        {
            var parts = decoration.Split('.');
            if (!parts[0].StartsWith("NT", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var decorationPlatform = parts[0].Substring(2);
            if (NormalizeArchitecture(decorationPlatform == String.Empty ? "x86" : decorationPlatform) != platform)
            {
                return false;
            }
            int major = parts.Length > 1 && parts[1] != String.Empty ? ParseNumber(parts[1]) : 0;
            int minor = parts.Length > 2 && parts[2] != String.Empty ? ParseNumber(parts[2]) : 0;
            if (osVersion != null && (osVersion.Major < major || (osVersion.Major == major && Math.Max(osVersion.Minor, 0) < minor)))
            {
                return false;
            }
            if (parts.Length > 3 && parts[3] != String.Empty && productType != OSProductType.Unknown)
            {
                return ParseNumber(parts[3]) == (int)productType;
            }
            return true;
        }

        private static int ParseNumber(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Int32.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : Int32.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string NormalizeArchitecture(string architecture)
        {
            switch ((architecture ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "":
                case "x86":
                case "i386":
                    return "x86";
                case "x64":
                case "amd64":
                    return "amd64";
                default:
                    return architecture.Trim().ToLowerInvariant();
            }
        }

        private string ExpandStrings(string value)
        {
            if (value.Length > 1 && value.StartsWith("%") && value.EndsWith("%"))
            {
                var expanded = GetValue("Strings", value.Trim('%'));
                if (expanded != null)
                {
                    value = expanded;
                }
            }
            return value.Trim('"');
        }

        private static string StripComment(string line)
        {
            var inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (line[i] == ';' && !inQuotes)
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        public void Dispose() { }
    }
}
