/*
 * Tests terminal commands sent to an instrument over a real COM port session, and quoted-field
 * handling in CsvParser. Each test instance creates a unique temporary folder containing
 * Instrument/Recorder. It points TALRAREL_INSTRUMENT_FOLDER at that folder, and Dispose restores
 * the variable and deletes the folder. The Collection attribute keeps these tests from running in
 * parallel with other tests in the same xUnit collection.
 */
using System;
using System.IO;
using Components3;
using Taltevan.C3;
using Talrarel.Globals.Utilities;
using Xunit;

namespace Talrarel.Tests
{
    [Collection("Instrument")]
    public class SystemConfigurationTests : IDisposable
    {
        private const string FolderVariable = "TALRAREL_INSTRUMENT_FOLDER";

        private readonly string _folder;
        private readonly string _previousFolder;

        public SystemConfigurationTests()
        {
            // A new Guid gives each test instance its own folder.
            _folder = Path.Combine(Path.GetTempPath(), "SystemConfigurationTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_folder, "Instrument", "Recorder"));
            _previousFolder = Environment.GetEnvironmentVariable(FolderVariable);
            Environment.SetEnvironmentVariable(FolderVariable, Path.Combine(_folder, "Instrument"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(FolderVariable, _previousFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TerminalCommandsReachTheInstrument()
        {
            var port = new ComPortClass();
            // The first enumerated system port is opened, so at least one port must exist.
            Assert.True(port.Open(((ushort[])port.EnumSystemPorts())[0]));
            var session = new RealtimeSession();
            Assert.True(session.Connect(port, "COM", null));

            Assert.StartsWith("OK", C3Utilities.ExecuteConsoleLine(session, false, "start"));
            Assert.False(session.IsDaqStopped);

            // Spaces around the command are ignored, and a second start reports that acquisition
            // is already running.
            Assert.Contains("already running", C3Utilities.ExecuteConsoleLine(session, false, "  start "));
            // A blank line sends nothing and returns an empty string.
            Assert.Equal("", C3Utilities.ExecuteConsoleLine(session, false, "   "));
            session.Close();
        }

        [Fact]
        public void CsvQuotedFieldsKeepCommasQuotesAndLineBreaks()
        {
            // The input mixes CRLF and LF line endings, a quoted comma, doubled quotes, a quoted
            // line break, and a trailing empty field.
            string[][] lines = CsvParser.ParseCsv("\"Width, m\",Z\r\n1.5,\"say \"\"2\"\"\"\n\"a\nb\",\n");

            Assert.Equal(3, lines.Length);
            Assert.Equal(new[] { "Width, m", "Z" }, lines[0]);
            Assert.Equal(new[] { "1.5", "say \"2\"" }, lines[1]);
            Assert.Equal(new[] { "a\nb", "" }, lines[2]);
        }
    }
}
