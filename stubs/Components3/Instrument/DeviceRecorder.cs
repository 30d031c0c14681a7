// Plain stand-in for the instrument (no real instrument is reached): the recorder. Its files are
// those of the folder Recorder/ (and Recorder/RAW/) of the instrument's folder, in the data-file
// format of YdfDataSession; any file put there is listed and can be downloaded. Its free space is
// the capacity of the state (RecorderCapacityBytes) less the size of the files; a format deletes
// them. A run writes its samples to a file of its own there (see DeviceRun.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Components3.Instrument
{
    internal sealed partial class Device
    {
        private string RecorderFolder
        {
            get { return Path.Combine(Folder, "Recorder"); }
        }

        private void Recorder(string command, DeviceState state, YcpBuffer input, List<DeviceReply> replies)
        {
            // A running instrument brings its file up to date before it reports on it; the reads of
            // a download then take what the size reported.
            if (state.GetBool("Running") && command != "YfsRead")
            {
                WriteRunFile(state);
            }
            var output = new YcpWriter();
            switch (command)
            {
                case "YfsEnumFiles":
                    string folder = Path.Combine(RecorderFolder, RecorderRelativePath(input.ReadLpString()));
                    if (!Directory.Exists(folder))
                    {
                        replies.Add(Error(ErrorNoFile, "No such folder."));
                        return;
                    }
                    List<FileInfo> files = new DirectoryInfo(folder).GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    output.WriteDword((uint)files.Count);
                    replies.Add(new DeviceReply { Data = output.ToArray() });
                    foreach (FileInfo file in files)
                    {
                        var entry = new YcpWriter();
                        entry.WriteLpString(file.Name);
                        entry.WriteInt64((file.LastWriteTime - YdfValues.TimeBase).Ticks / 10);
                        entry.WriteQword((ulong)file.Length);
                        replies.Add(new DeviceReply { Data = entry.ToArray() });
                    }
                    long capacity = state.GetLong("RecorderCapacityBytes");
                    long free = FreeBytes(state);
                    var end = new YcpWriter();
                    end.WriteDword((uint)files.Count);
                    end.WriteQword((ulong)(capacity > 0 ? 100 * free / capacity : 0));
                    end.WriteQword((ulong)(free / 1048576));
                    replies.Add(new DeviceReply { SubType = YcpConstants.YCP_RESULT_ENUM_END, Data = end.ToArray() });
                    return;
                case "YfsSpace":
                    output.WriteQword((ulong)FreeBytes(state));
                    output.WriteQword((ulong)state.GetLong("RecorderCapacityBytes"));
                    break;
                case "YfsFileSize":
                case "YfsRead":
                    string path = Path.Combine(RecorderFolder, RecorderRelativePath(input.ReadLpString()));
                    if (!File.Exists(path))
                    {
                        replies.Add(Error(ErrorNoFile, "No such file on the recorder."));
                        return;
                    }
                    if (command == "YfsFileSize")
                    {
                        output.WriteQword((ulong)new FileInfo(path).Length);
                        break;
                    }
                    long offset = (long)input.ReadQword();
                    int count = (int)input.ReadDword();
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Position = Math.Min(offset, stream.Length);
                        var buffer = new byte[(int)Math.Min(count, stream.Length - stream.Position)];
                        int read = 0;
                        while (read < buffer.Length)
                        {
                            read += stream.Read(buffer, read, buffer.Length - read);
                        }
                        output.WriteBytes(buffer);
                    }
                    break;
                case "YfsFormat":
                    if (state.GetBool("Running"))
                    {
                        replies.Add(Error(ErrorFailed, "The recorder cannot be formatted while data collection is running."));
                        return;
                    }
                    foreach (string file in Directory.GetFiles(RecorderFolder, "*", SearchOption.AllDirectories))
                    {
                        File.Delete(file);
                    }
                    break;
            }
            replies.Add(new DeviceReply { Data = output.ToArray() });
        }

        private long FreeBytes(DeviceState state)
        {
            long used = new DirectoryInfo(RecorderFolder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return Math.Max(0, state.GetLong("RecorderCapacityBytes") - used);
        }

        /// <summary>
        /// A recorder name ("RAW\name", "name", "RAW" or "") as a path below the recorder folder.
        /// </summary>
        private static string RecorderRelativePath(string name)
        {
            string[] parts = name.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                throw new ArgumentException("Bad recorder name " + name + ".");
            }
            return Path.Combine(new[] { "" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// A recorder file name for a new run: basicSetup.fileName with ".sl", numbered when a
        /// file of that name is there already.
        /// </summary>
        private string NewRecorderFileName(YtsFixedValue iqSetup)
        {
            object setting = iqSetup.Get("basicSetup.fileName", "", 1);
            string name = new string((setting as string ?? "").Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray()).Trim();
            if (name.Length == 0)
            {
                name = "SLDATA";
            }
            string candidate = name + ".sl";
            for (int i = 1; File.Exists(Path.Combine(RecorderFolder, candidate)); i++)
            {
                candidate = name + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".sl";
            }
            return candidate;
        }

        /// <summary>
        /// Writes the run's recorder file with the samples taken so far.
        /// </summary>
        private void WriteRunFile(DeviceState state)
        {
            string name = state.GetText("RunFile");
            if (name.Length == 0)
            {
                return;
            }
            var session = new YdfDataSession();
            session.FileStartTime = state.GetTime("RunStart");
            session.SensorInfo.SystemInfo = SystemInfo(state);
            foreach (string structure in FactorySettings.StructureNames)
            {
                session.SensorInfo.Structures[structure] = LoadStructure(structure);
            }
            session.SensorInfo.Structures["iqState"] = IqState(state);
            AddFlowSamples(session.CreateTable("FlowData"), state, Measure(state), 1, RunSampleCount(state));
            session.SaveFile(Path.Combine(RecorderFolder, name));
        }
    }
}
