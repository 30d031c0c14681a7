// Replacement for Taltevan.C3's ConfigLoader and SaveConfigParams: saves the instrument's settings
// structures to a configuration file (.ini) and loads such a file into the instrument through the
// live session. The file is plain text of this replacement's own: a "[<structure>]" line (IQSetup,
// Setup, Info, OutputFormat) starts each section, followed by one "<path> = <value>" line per field
// (the structure's paths; values written as in the data files: invariant culture, strings with
// \\, \n, \r, \t escaped); blank lines and lines starting with '#' or ';' are skipped. Loading
// sets each field to the value given, in the unit the instrument keeps it in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Components3;

namespace Taltevan.C3
{
    /// <summary>
    /// The sections that <see cref="ConfigLoader.SaveConfigFile"/> writes.
    /// </summary>
    public class SaveConfigParams
    {
        /// <summary>The flow configuration (IQSetup).</summary>
        public bool saveCfg;

        /// <summary>The system structure (Info).</summary>
        public bool saveInfo;

        /// <summary>The output format structure (OutputFormat), when the instrument has one.</summary>
        public bool saveOutputFormat;

        /// <summary>The data acquisition setup (Setup).</summary>
        public bool saveSetup;
    }

    /// <summary>
    /// Saves and loads configuration files of the instrument.
    /// </summary>
    public class ConfigLoader
    {
        /// <summary>
        /// Code of the error reported for a path that the instrument does not have.
        /// </summary>
        private const int InvalidPathCode = 258;

        /// <summary>
        /// Whether loading first restores the instrument's factory configuration, so that fields
        /// the file does not name take their factory values.
        /// </summary>
        public bool UseResetCfg { get; set; }

        /// <summary>
        /// The session to the instrument; its status handler receives progress and errors.
        /// </summary>
        public RealtimeSession RealtimeSession { get; set; }

        /// <summary>
        /// Loads a configuration file into the instrument. A path or section that the instrument
        /// does not have is reported as an "Invalid path:" error and skipped. False when the file
        /// cannot be read or the instrument refuses a structure.
        /// </summary>
        public bool UploadConfigFile(string path)
        {
            IStatusHandler handler = RealtimeSession.StatusHandler;
            List<KeyValuePair<string, List<KeyValuePair<string, string>>>> sections;
            try
            {
                sections = Read(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException || e is FormatException)
            {
                Report(handler, 0, e.Message);
                return false;
            }
            YcpMaster ycp = RealtimeSession.ycp;
            if (UseResetCfg && ycp.Request("ResetCfg", new byte[0]) == null)
            {
                Report(handler, ycp.LastError.Code, ycp.LastError.Message);
                return false;
            }
            RealtimeSession.UpdateSensorInfo(false);
            bool success = true;
            for (int i = 0; i < sections.Count; i++)
            {
                string name = sections[i].Key;
                YtsFixedValue structure = RealtimeSession.sensorInfo.get_Structures(name);
                if (structure == null)
                {
                    Report(handler, InvalidPathCode, "Invalid path: " + name);
                    continue;
                }
                var paths = new HashSet<string>(structure.Paths.Select(Normalize));
                foreach (KeyValuePair<string, string> field in sections[i].Value)
                {
                    if (!paths.Contains(Normalize(field.Key)))
                    {
                        Report(handler, InvalidPathCode, "Invalid path: " + name + "." + field.Key);
                        continue;
                    }
                    structure.Set(field.Key, "", YdfValues.Unescape(field.Value));
                }
                if (name.Equals("Info", StringComparison.OrdinalIgnoreCase) && !RealtimeSession.EnableSystemAccess())
                {
                    Report(handler, ycp.LastError.Code, ycp.LastError.Message);
                    success = false;
                    continue;
                }
                if (!ycp.SetVarValue(structure.Name, structure, 10000))
                {
                    Report(handler, ycp.LastError.Code, ycp.LastError.Message);
                    success = false;
                }
                if (handler != null)
                {
                    handler.ReportProgress(100 * (i + 1) / sections.Count);
                }
            }
            RealtimeSession.UpdateSensorInfo(false);
            return success;
        }

        /// <summary>
        /// Writes the structures that <paramref name="parameters"/> selects from
        /// <paramref name="sensorInfo"/> to a configuration file; false when it cannot be written.
        /// </summary>
        public bool SaveConfigFile(string path, SaveConfigParams parameters, YssSensorInfo sensorInfo)
        {
            var names = new List<string>();
            if (parameters.saveCfg)
            {
                names.Add("IQSetup");
            }
            if (parameters.saveSetup)
            {
                names.Add("Setup");
            }
            if (parameters.saveInfo)
            {
                names.Add("Info");
            }
            if (parameters.saveOutputFormat)
            {
                names.Add("OutputFormat");
            }
            var text = new StringBuilder();
            text.Append("# Instrument configuration, serial number ").Append(sensorInfo.SystemInfo.SerialNumber)
                .Append(", firmware ").Append(sensorInfo.SystemInfo.InstrumentVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (string name in names)
            {
                YtsFixedValue structure = sensorInfo.get_Structures(name);
                if (structure == null)
                {
                    continue;
                }
                text.Append('[').Append(name).Append("]\n");
                foreach (string field in structure.Paths)
                {
                    text.Append(field).Append(" = ").Append(YdfValues.Format(structure.Get(field, "", 0))).Append('\n');
                }
            }
            try
            {
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Report(RealtimeSession == null ? null : RealtimeSession.StatusHandler, 0, e.Message);
                return false;
            }
            return true;
        }

        private static List<KeyValuePair<string, List<KeyValuePair<string, string>>>> Read(string path)
        {
            var sections = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            List<KeyValuePair<string, string>> fields = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.TrimStart();
                if (line.Trim().Length == 0 || line[0] == '#' || line[0] == ';')
                {
                    continue;
                }
                if (line[0] == '[')
                {
                    fields = new List<KeyValuePair<string, string>>();
                    sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(line.Trim().Trim('[', ']').Trim(), fields));
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0 || fields == null)
                {
                    throw new FormatException("Bad configuration line: " + raw);
                }
                string value = line.Substring(eq + 1).TrimEnd('\r');
                fields.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), value.StartsWith(" ", StringComparison.Ordinal) ? value.Substring(1) : value));
            }
            return sections;
        }

        private static string Normalize(string path)
        {
            return new string(path.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        private static void Report(IStatusHandler handler, int code, string message)
        {
            if (handler != null)
            {
                handler.Error(code, message);
            }
        }
    }
}
