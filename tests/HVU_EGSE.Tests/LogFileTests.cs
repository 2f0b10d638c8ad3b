/*
 * Writes a log through LogFile and reads it back to check the version line, the column line and
 * one record, both while the file is open and after it is closed.
 */
using System.IO;
using System.Linq;
using LogFiles;
using PSU_QL355TP;
using Xunit;

namespace HVU_EGSE.Tests
{
    public class LogFileTests
    {
        private static string[] ReadWhileOpen(string path)
        {
            // FileShare.ReadWrite lets this read succeed while the log still holds the file for
            // writing; trimming the carriage returns makes either line ending work.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void RecordsFollowTheVersionAndColumnLines()
        {
            string path = Path.GetTempFileName();
            LogFile log = new LogFile();
            log.StartNewLogFile(path, "HVU EGSE 1.2.3");
            Assert.True(log.open);

            log.WriteDateTime();
            log.AppendQL355_Status(new QL355TP.TStatus { Output_Voltage = "5.002V", Output_Current = "0.031A" });
            log.Writeln();

            string[] lines = ReadWhileOpen(path);
            Assert.Contains("HVU EGSE 1.2.3", lines[0]);
            Assert.Equal(new[] { "Date", "Time", "PSU1_V", "PSU1_I" }, lines[1].Split('\t').Take(4));
            Assert.Equal(new[] { "5.002V", "0.031A" }, lines[2].Split('\t').Skip(2));

            log.CloseLogFile();
            Assert.False(log.open);
            // ReadAllLines counts no empty line after the final newline, so the file holds exactly
            // the version line, the column line and the record.
            Assert.Equal(3, File.ReadAllLines(path).Length);
            File.Delete(path);
        }
    }
}
