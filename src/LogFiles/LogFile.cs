/*
 * Writes a housekeeping log as tab-separated text. StartNewLogFile creates the file with a version
 * line and the column header. Each record is then built from WriteDateTime, the Append methods and
 * Writeln, which ends the line and flushes it. The 19 header columns line up with the values when
 * a record is WriteDateTime, then AppendQL355_Status for two supplies, then AppendDT9812_Status
 * with eight analog inputs.
 */
using System;
using System.IO;
using NLog;
using PSU_QL355TP;
using SOLO_HVU_EGSE;
using USB_DT9812;

namespace LogFiles
{
    /// <summary>
    /// Housekeeping log: plain text, one tab-separated record a line, after a header with the
    /// software version and the column names. Each record is flushed when it ends, so the file can
    /// be read while it grows.
    /// </summary>
    public class LogFile
    {
        private const string Columns = "Date\tTime\tPSU1_V\tPSU1_I\tPSU2_V\tPSU2_I"
            + "\tAN_IN0\tAN_IN1\tAN_IN2\tAN_IN3\tAN_IN4\tAN_IN5\tAN_IN6\tAN_IN7"
            + "\tVSCREEN\tVMCP\tIMCP\tTEMP1\tTEMP2";

        private Logger logger = LogManager.GetCurrentClassLogger();
        private StreamWriter writer;

        public bool open;
        public string SoftwareVersion;

        public void StartNewLogFile(string path, string version)
        {
            // Passing false overwrites a file that already exists at path instead of appending to
            // it.
            writer = new StreamWriter(path, false);
            writer.WriteLine("HVU housekeeping log - Software: " + version);
            writer.WriteLine(Columns);
            writer.Flush();
            open = true;
            logger.Info("Log file started: " + path);
        }

        public void WriteDateTime()
        {
            // The tab inside the format string splits the stamp into the Date and Time columns.
            writer.Write(DateTime.Now.ToString("yyyy-MM-dd\tHH:mm:ss"));
        }

        public void AppendQL355_Status(QL355TP.TStatus status)
        {
            // Each value is led by a tab, so the values follow the time stamp as separate columns
            // and no line ends in a stray tab.
            writer.Write("\t" + status.Output_Voltage + "\t" + status.Output_Current);
        }

        public void AppendDT9812_Status(DT9812.TStatus status, MainWindow.T_HVU_HK hk)
        {
            foreach (double volts in status.An_IN)
            {
                writer.Write(String.Format("\t{0:0.000}", volts));
            }
            // Voltages and current get three decimals and temperatures get one; for example,
            // 1.23456 is written as 1.235 and 21.47 as 21.5.
            writer.Write(String.Format("\t{0:0.000}\t{1:0.000}\t{2:0.000}\t{3:0.0}\t{4:0.0}", hk.VSCREEN, hk.VMCP, hk.IMCP, hk.TEMP1, hk.TEMP2));
        }

        public void Writeln()
        {
            // Only a finished record is flushed, so a reader of the growing file never sees a
            // half-written line pushed out by this flush.
            writer.WriteLine();
            writer.Flush();
        }

        public void CloseLogFile()
        {
            writer.Close();
            open = false;
            logger.Info("Log file closed");
        }
    }
}
