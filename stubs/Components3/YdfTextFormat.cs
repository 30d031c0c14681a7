// Part of the replacement for Components3's data files: reads and writes the plain text form
// that YdfDataSession.cs describes at its top.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Components3
{
    internal static class YdfTextFormat
    {
        internal const string Magic = "YDF-TEXT 1";

        private static readonly char[] Blanks = { ' ', '\t' };

        /// <summary>
        /// Reads a file into <paramref name="session"/>; false when it ends inside a table.
        /// </summary>
        internal static bool Read(YdfDataSession session, TextReader reader, bool headerOnly)
        {
            string line = NextLine(reader);
            if (line != Magic)
            {
                throw new FormatException("Not a data file.");
            }
            YdfTable table = null;
            YdfSample sample = null;
            var subs = new Stack<YdfSample>();
            while ((line = NextLine(reader)) != null)
            {
                string word = FirstWord(line);
                string rest = line.Substring(word.Length).Trim();
                if (table == null)
                {
                    switch (word)
                    {
                        case "start":
                            session.FileStartTime = (DateTime)YdfValues.Parse(rest, YdfValueKind.Time);
                            break;
                        case "system":
                            ReadSystem(session.SensorInfo.SystemInfo, rest);
                            break;
                        case "structure":
                            session.SensorInfo.Structures[rest] = ReadStructure(rest, reader);
                            break;
                        case "table":
                            if (headerOnly)
                            {
                                return true;
                            }
                            table = session.CreateTable(rest);
                            sample = null;
                            break;
                        default:
                            throw new FormatException("Unexpected line: " + line);
                    }
                    continue;
                }
                switch (word)
                {
                    case "endtable":
                        table = null;
                        sample = null;
                        subs.Clear();
                        break;
                    case "sample":
                        sample = table.AddSample();
                        subs.Clear();
                        break;
                    case "sub":
                        Require(sample, line);
                        subs.Push(sample);
                        sample = sample.AddSubSample(rest);
                        break;
                    case "endsub":
                        if (subs.Count == 0)
                        {
                            throw new FormatException("endsub without sub.");
                        }
                        sample = subs.Pop();
                        break;
                    case "burst":
                        Require(sample, line);
                        ReadBurst(table, table.LoadedSamples.Count - 1, rest, reader);
                        break;
                    default:
                        Require(sample, line);
                        ReadField(sample, line);
                        break;
                }
            }
            return table == null;
        }

        /// <summary>
        /// Writes <paramref name="session"/> as text.
        /// </summary>
        internal static void Write(YdfDataSession session, TextWriter writer)
        {
            writer.NewLine = "\n";
            writer.WriteLine(Magic);
            writer.WriteLine("start " + YdfValues.Format(session.FileStartTime));
            YcpSystemInfo info = session.SensorInfo.SystemInfo ?? new YcpSystemInfo();
            var system = new StringBuilder("system version=" + info.InstrumentVersion.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(info.SerialNumber))
            {
                system.Append(" serial=").Append(info.SerialNumber);
            }
            if (!string.IsNullOrEmpty(info.InstrumentSubType))
            {
                system.Append(" subtype=").Append(info.InstrumentSubType);
            }
            writer.WriteLine(system.ToString());
            foreach (YtsFixedValue structure in session.SensorInfo.Structures)
            {
                writer.WriteLine("structure " + structure.Name);
                writer.Write(structure.ToText());
                writer.WriteLine("endstructure");
            }
            foreach (YdfTable table in session.Tables)
            {
                writer.WriteLine("table " + table.Name);
                var declared = new HashSet<YdfFieldDef>();
                List<YdfSample> samples = table.LoadedSamples;
                for (int i = 0; i < samples.Count; i++)
                {
                    writer.WriteLine("sample");
                    WriteSample(samples[i], "  ", declared, writer);
                    foreach (YdfBurstTable burstTable in table.BurstTables)
                    {
                        if (burstTable.SampleIndices.Contains(i))
                        {
                            WriteBurst(burstTable, burstTable.Bursts[i], writer);
                        }
                    }
                }
                writer.WriteLine("endtable");
            }
        }

        /// <summary>
        /// Parses one burst row against the columns of its burst table.
        /// </summary>
        internal static YdfSample ParseRow(YdfTable burst, string row)
        {
            var sample = new YdfSample(burst.Schema, "");
            string[] tokens = row.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            List<YdfFieldDef> columns = burst.Schema.Fields.Where(f => f.Path.Length == 0).ToList();
            if (tokens.Length != columns.Count)
            {
                throw new FormatException("Burst row does not match its columns: " + row);
            }
            for (int i = 0; i < tokens.Length; i++)
            {
                sample.SetRaw(columns[i].Name, 0, YdfValues.Parse(tokens[i], columns[i].Kind));
            }
            return sample;
        }

        private static string NextLine(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && line[0] != '#')
                {
                    return line;
                }
            }
            return null;
        }

        private static string FirstWord(string line)
        {
            int i = line.IndexOfAny(Blanks);
            string word = i < 0 ? line : line.Substring(0, i);
            return word.IndexOf('=') >= 0 ? "" : word;
        }

        private static void Require(YdfSample sample, string line)
        {
            if (sample == null)
            {
                throw new FormatException("Line outside a sample: " + line);
            }
        }

        private static void ReadSystem(YcpSystemInfo info, string text)
        {
            foreach (string pair in text.Split(Blanks, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                switch (key)
                {
                    case "version":
                        info.InstrumentVersion = ushort.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "serial":
                        info.SerialNumber = value;
                        break;
                    case "subtype":
                        info.InstrumentSubType = value;
                        break;
                }
            }
        }

        private static YtsFixedValue ReadStructure(string name, TextReader reader)
        {
            var structure = new YtsFixedValue(name);
            string line;
            while ((line = NextLine(reader)) != "endstructure")
            {
                if (line == null)
                {
                    throw new FormatException("Structure " + name + " has no end.");
                }
                structure.ParseLine(line);
            }
            return structure;
        }

        private static void ReadBurst(YdfTable table, int sampleIndex, string name, TextReader reader)
        {
            YdfTable burst = table.AddBurst(name, sampleIndex);
            string header = NextLine(reader);
            if (header == null || header == "endburst")
            {
                return;
            }
            foreach (string column in header.Split('|'))
            {
                string[] parts = column.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                YdfValueKind kind;
                if (parts.Length < 2 || parts.Length > 3 || !YdfValues.TryParseKind(parts[1], out kind))
                {
                    throw new FormatException("Bad burst column: " + column);
                }
                burst.Schema.Declare("", parts[0], kind, parts.Length == 3 ? parts[2] : "").Grow(1);
            }
            var rows = new List<string>();
            string line;
            while ((line = NextLine(reader)) != "endburst")
            {
                if (line == null)
                {
                    return;
                }
                rows.Add(line);
            }
            burst.SetRawRows(rows);
        }

        private static void ReadField(YdfSample sample, string line)
        {
            int eq = line.IndexOf('=');
            if (eq < 0)
            {
                throw new FormatException("Field line without '=': " + line);
            }
            string[] head = line.Substring(0, eq).Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            if (head.Length < 1 || head.Length > 3)
            {
                throw new FormatException("Bad field line: " + line);
            }
            string name = head[0];
            uint index = 0;
            bool indexed = false;
            int bracket = name.IndexOf('[');
            if (bracket >= 0)
            {
                index = uint.Parse(name.Substring(bracket + 1).TrimEnd(']'), CultureInfo.InvariantCulture);
                name = name.Substring(0, bracket);
                indexed = true;
            }
            YdfFieldDef def = sample.Schema.Find(sample.Path, name);
            if (head.Length > 1)
            {
                YdfValueKind kind;
                if (!YdfValues.TryParseKind(head[1], out kind))
                {
                    throw new FormatException("Unknown kind in: " + line);
                }
                if (def == null)
                {
                    def = sample.Schema.Declare(sample.Path, name, kind, head.Length == 3 ? head[2] : "");
                }
            }
            if (def == null)
            {
                throw new FormatException("Field without kind: " + line);
            }
            string text = line.Substring(eq + 1);
            if (text.StartsWith(" ", StringComparison.Ordinal))
            {
                text = text.Substring(1);
            }
            if (def.Kind == YdfValueKind.Str)
            {
                sample.SetRaw(name, index, YdfValues.Parse(text, def.Kind));
                def.Grow(index + 1);
                return;
            }
            string[] tokens = text.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                tokens = new[] { "null" };
            }
            if (indexed && tokens.Length > 1)
            {
                throw new FormatException("One value expected: " + line);
            }
            for (int i = 0; i < tokens.Length; i++)
            {
                sample.SetRaw(name, index + (uint)i, YdfValues.Parse(tokens[i], def.Kind));
            }
            def.Grow(index + (uint)tokens.Length);
        }

        private static string Declaration(YdfFieldDef def, HashSet<YdfFieldDef> declared)
        {
            if (!declared.Add(def))
            {
                return "";
            }
            return " " + YdfValues.KindName(def.Kind) + (def.Unit.Length > 0 ? " " + def.Unit : "");
        }

        private static void WriteSample(YdfSample sample, string indent, HashSet<YdfFieldDef> declared, TextWriter writer)
        {
            foreach (var field in sample.Values)
            {
                YdfFieldDef def = sample.Schema.Find(sample.Path, field.Key);
                if (def.Kind == YdfValueKind.Str)
                {
                    for (int i = 0; i < field.Value.Count; i++)
                    {
                        if (!(field.Value[i] is DBNull))
                        {
                            writer.WriteLine(indent + def.Name + "[" + i.ToString(CultureInfo.InvariantCulture) + "]"
                                + Declaration(def, declared) + " = " + YdfValues.Format(field.Value[i]));
                        }
                    }
                    continue;
                }
                writer.WriteLine(indent + def.Name + Declaration(def, declared) + " = "
                    + string.Join(" ", field.Value.Select(FormatToken)));
            }
            foreach (var sub in sample.SubSamples)
            {
                writer.WriteLine(indent + "sub " + sub.Key);
                WriteSample(sub.Value, indent + "  ", declared, writer);
                writer.WriteLine(indent + "endsub");
            }
        }

        private static void WriteBurst(YdfBurstTable burstTable, YdfTable burst, TextWriter writer)
        {
            List<YdfFieldDef> columns = burst.Schema.Fields.Where(f => f.Path.Length == 0).ToList();
            writer.WriteLine("  burst " + burstTable.Name);
            writer.WriteLine("    " + string.Join(" | ", columns.Select(c => c.Name + " " + YdfValues.KindName(c.Kind) + (c.Unit.Length > 0 ? " " + c.Unit : ""))));
            foreach (YdfSample row in burst.LoadedSamples)
            {
                writer.WriteLine("    " + string.Join(" ", columns.Select(c => FormatToken(row.GetRaw(c.Name, 0)))));
            }
            writer.WriteLine("  endburst");
        }

        private static string FormatToken(object value)
        {
            return value is DBNull ? "null" : YdfValues.Format(value);
        }
    }
}
