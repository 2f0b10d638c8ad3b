/*
 * Tests CfgFile against a temporary file that is rewritten for each test, because xUnit builds a
 * new instance per test and Dispose deletes the file. The last test loads HVU_EGSE.cfg from the
 * test output folder. It checks that every calibration, limit and supply entry it reads exists and
 * parses as a number. It also checks that each default lies inside its allowed range, and that the
 * Screen and MCP limits convert to control voltages within ±10 V for every model and EGSE pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IniFile;
using Xunit;

namespace HVU_EGSE.Tests
{
    public class CfgFileTests : IDisposable
    {
        private readonly string path = Path.GetTempFileName();

        public CfgFileTests()
        {
            // The fixture opens with a comment line to test that Save keeps it. EGSE#3 comes
            // before EGSE#1 to show that names keep file order rather than being sorted. The blank
            // line tests that an added entry lands before it. The caption is lower case for the
            // case-sensitivity checks.
            File.WriteAllLines(path, new[] { "; EGSE list", "[AVAILABLE_EGSES]", "EGSE#3=1", "EGSE#1=1", "", "[egse_allowed_range]", "cst_VOP_Max=7" });
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void GetValueReturnsTheEntryAndThrowsWhenItIsMissing()
        {
            CfgFile cfg = new CfgFile(path);

            Assert.Equal("7", cfg.getValue("egse_allowed_range", "cst_VOP_Max", true));
            Assert.Throws<KeyNotFoundException>(() => cfg.getValue("egse_allowed_range", "cst_VOP_Min", true));
            // Captions are matched case-sensitively, so the upper-case caption counts as missing.
            Assert.Throws<KeyNotFoundException>(() => cfg.getValue("EGSE_ALLOWED_RANGE", "cst_VOP_Max", true));
        }

        [Fact]
        public void CaptionNamesComeInFileOrder()
        {
            Assert.Equal(new[] { "EGSE#3", "EGSE#1" }, new CfgFile(path).getCaptionNames("AVAILABLE_EGSES"));
        }

        [Fact]
        public void SetValueAndSaveKeepTheOtherCaptions()
        {
            CfgFile cfg = new CfgFile(path);
            // This call replaces an existing entry in place.
            cfg.setValue("egse_allowed_range", "cst_VOP_Max", "6", true);
            // The new entry goes right after EGSE#1, the caption's last entry, so it comes before
            // the blank line.
            cfg.setValue("AVAILABLE_EGSES", "EGSE#2", "1", true);
            cfg.setValue("EGSE_ALLOWED_RANGE", "cst_OC_V0_Min", "0.01", true);
            cfg.Save();

            CfgFile saved = new CfgFile(path);
            Assert.Equal("6", saved.getValue("egse_allowed_range", "cst_VOP_Max", true));
            Assert.Equal("0.01", saved.getValue("EGSE_ALLOWED_RANGE", "cst_OC_V0_Min", true));
            Assert.Equal(new[] { "EGSE#3", "EGSE#1", "EGSE#2" }, saved.getCaptionNames("AVAILABLE_EGSES"));
            Assert.Equal(new[] { "cst_VOP_Max" }, saved.getCaptionNames("egse_allowed_range"));
            Assert.Equal("; EGSE list", File.ReadAllLines(path)[0]);
        }

        [Fact]
        public void ShippedFileHoldsEveryEntryTheLoadReads()
        {
            CfgFile cfg = new CfgFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HVU_EGSE.cfg"));
            Func<string, string, double> number = (caption, entry) => Convert.ToDouble(cfg.getValue(caption, entry, true));
            string[] hk = { "CTRL_MCP_FACTOR", "CTRL_MCP_OFFSET", "CTRL_SCREEN_FACTOR", "CTRL_SCREEN_OFFSET",
                "HK_MCP_F", "HK_MCP_O", "HK_IMCP_F", "HK_IMCP_O", "HK_SCREEN_F", "HK_SCREEN_O" };
            string[] temp = { "TEMP1_F", "TEMP1_O", "TEMP2_F", "TEMP2_O" };

            // Unit captions put HK_ before the temperature names, as in CST_HK_TEMP1_F, while EGSE
            // captions use EGSE_CST_TEMP1_F without it.
            foreach (string model in cfg.getCaptionNames("AVAILABLE_MODELS"))
                foreach (string entry in hk.Concat(temp.Select(t => "HK_" + t)))
                    number("UNIT_" + model, "CST_" + entry);
            foreach (string egse in cfg.getCaptionNames("AVAILABLE_EGSES"))
                foreach (string entry in hk.Concat(temp))
                    number("EGSE_" + egse, "EGSE_CST_" + entry);
            foreach (string limit in new[] { "OC_V0", "OC_V1", "VHV", "VOP", "Screen", "MCP" })
                Assert.True(number("egse_allowed_range", "cst_" + limit + "_Min") <= number("egse_allowed_range", "cst_" + limit + "_Max"));
            foreach (string psu in new[] { "PSU1", "PSU2", "AUX" })
                foreach (string entry in new[] { "Output_Voltage", "Current_Limit", "OverCurrent_Protection", "OverVoltage_Protection" })
                    Assert.NotNull(cfg.getValue(psu, entry, true));
            Assert.NotNull(cfg.getValue("PSU1", "Range", true));
            Assert.NotNull(cfg.getValue("PSU2", "Range", true));

            // each default inside the range the program checks it against
            Func<string, string, string, bool> inRange = (caption, entry, limit) =>
                number(caption, entry) >= number("egse_allowed_range", "cst_" + limit + "_Min")
                && number(caption, entry) <= number("egse_allowed_range", "cst_" + limit + "_Max");
            Assert.True(inRange("PSU1", "Output_Voltage", "VOP"));
            Assert.True(inRange("PSU2", "Output_Voltage", "VHV"));
            Assert.True(inRange("OC_THRESHOLD", "VAL_OC_V0", "OC_V0"));
            Assert.True(inRange("OC_THRESHOLD", "VAL_OC_V1", "OC_V1"));

            // SCREEN and MCP setpoints at their limits, by WriteAnalogValConvertNew's formula, inside the board's +/-10 V
            foreach (string model in cfg.getCaptionNames("AVAILABLE_MODELS"))
                foreach (string egse in cfg.getCaptionNames("AVAILABLE_EGSES"))
                    foreach (string range in new[] { "Screen", "MCP" })
                        foreach (string limit in new[] { "_Min", "_Max" })
                        {
                            string ctrl = "CST_CTRL_" + range.ToUpper();
                            double value = number("egse_allowed_range", "cst_" + range + limit);
                            // The volts are (value × unit factor + unit offset − EGSE offset) ÷
                            // EGSE factor. For example, a value of 100 with a unit factor of 0.05,
                            // both offsets 0 and an EGSE factor of 1 gives 5 V.
                            double volts = (value * number("UNIT_" + model, ctrl + "_FACTOR") + number("UNIT_" + model, ctrl + "_OFFSET")
                                - number("EGSE_" + egse, "EGSE_" + ctrl + "_OFFSET")) / number("EGSE_" + egse, "EGSE_" + ctrl + "_FACTOR");
                            Assert.InRange(volts, -10, 10);
                        }
        }
    }
}
