/*
 * Tests QL355TP's two queues. Each call queues a command text, and Reply moves the oldest command
 * onto the receive stack as awaited, appends a reply to RxBuffer and parses it. The tests cover
 * the queued texts, where replies land in status, trip detection, replies that nothing awaits, and
 * dropping an unanswered command.
 */
using System.Linq;
using PSU_QL355TP;
using Xunit;

namespace HVU_EGSE.Tests
{
    public class QL355TPTests
    {
        /// <summary>
        /// RxBuffer starts empty, so Reply's appends and ParseResponse work on a known string.
        /// </summary>
        private readonly QL355TP psu = new QL355TP { RxBuffer = "" };

        // Sends the oldest queued command as checkCmdStack does, then lets the reply arrive.
        private void Reply(string reply)
        {
            QL355TP.TPortCommand command = psu.GetCommandstack(0);
            psu.RemoveCommandStackAt(0);
            psu.AddtoReceiveStack(command);
            psu.RxBuffer += reply;
            psu.ParseResponse();
        }

        [Fact]
        public void EachCallQueuesItsCommandText()
        {
            psu.SetVoltage(1, "5.0");
            psu.GetOutput_Voltage(2);
            psu.Set_Output_ONOFF(2, QL355TP.ON);
            psu.Set_OutputAll_ONOFF(QL355TP.OFF);

            // Each command ends in a carriage return, and only the voltage read-back is marked as
            // expecting a reply.
            Assert.Equal(new[] { "V1 5.0\r", "V2O?\r", "OP2 1\r", "OPALL 0\r" },
                Enumerable.Range(0, 4).Select(i => psu.GetCommandstack(i).command));
            Assert.Equal(new[] { false, true, false, false },
                Enumerable.Range(0, 4).Select(i => psu.GetCommandstack(i).hasResponse));
        }

        [Fact]
        public void RepliesAreStoredForTheChannelOfTheAwaitedCommand()
        {
            psu.GetOutput_Voltage(2);
            Reply("12.345V");
            psu.GetOutput_Current(1);
            Reply("0.123A");
            psu.Get_Range(2);
            Reply("1");
            psu.Get_Current_Trip_Setting(3);
            Reply("CP3 0.500");
            psu.Get_Voltage_Trip_Setting(1);
            Reply("VP1 12.00");
            psu.GetStatus();
            Reply("16");
            psu.Get_Voltage_Trip_Setting(2);
            Reply("0");

            // Replies are stored at status[channel - 1], so channel 2 lands in index 1.
            // Trip-setting replies lose their CP or VP prefix, and the status register goes to
            // index 0.
            Assert.Equal("12.345V", psu.status[1].Output_Voltage);
            Assert.Equal("0.123A", psu.status[0].Output_Current);
            Assert.Equal("1", psu.status[1].Range);
            Assert.Equal("0.500", psu.status[2].OverCurrent_Protection);
            Assert.Equal("12.00", psu.status[0].OverVoltage_Protection);
            Assert.Equal("16", psu.status[0].StatusReg);
            // After every awaited reply has been consumed, including the last one, the receive
            // stack and the buffer are both empty.
            Assert.Equal(0, psu.GetReceiveStacksize());
            Assert.Equal("", psu.RxBuffer);
        }

        [Fact]
        public void LimitStatusTripsOnlyWhileCheckTripIsSet()
        {
            psu.GetLSRStatus(2);
            Reply("4");
            // While checkTrip is unset, the register value is stored but never trips.
            Assert.Equal("4", psu.status[1].LimitStatusReg);
            Assert.False(psu.Tripped);

            psu.checkTrip = true;
            psu.GetLSRStatus(2);
            // With checkTrip set, a reply of 1 is expected to leave Tripped false, and a reply of
            // 4 to set it with TripFlags equal to 4.
            Reply("1");
            Assert.False(psu.Tripped);
            psu.GetLSRStatus(2);
            Reply("4");
            Assert.True(psu.Tripped);
            Assert.Equal(4, psu.TripFlags);
        }

        [Fact]
        public void ReplyWithNothingAwaitedGoesToReceivedString()
        {
            psu.RxBuffer = "QL355TP, 0.00";
            psu.ParseResponse();

            Assert.Equal("QL355TP, 0.00", psu.ReceivedString);
            Assert.Equal("", psu.RxBuffer);
        }

        [Fact]
        public void AwaitedCommandIsDroppedAfter100PollsWithoutReply()
        {
            psu.GetStatus();
            Reply("");
            for (int poll = 2; poll <= 100; poll++)
                psu.ParseResponse();
            Assert.Equal(1, psu.GetReceiveStacksize());

            // Reply made poll 1 and the loop made polls 2 to 100, so the command was still
            // awaited; this 101st poll drops it.
            psu.ParseResponse();
            Assert.Equal(0, psu.GetReceiveStacksize());

            // Busy now: queries are refused, switching commands still go out.
            Assert.False(psu.GetStatus());
            Assert.True(psu.Set_OutputAll_ONOFF(QL355TP.OFF));
        }
    }
}
