/*
 * Drives a DT9812 board object through subsystem selection and setup, then checks which device
 * names, analog setpoints, clock rates, digital values and timer settings it accepts or refuses.
 * Every test except the timer test starts with InitBoard. xUnit builds a new class instance for
 * each test, so each test gets its own board.
 */
using System.Diagnostics;
using System.Threading;
using OpenLayers.Base;
using USB_DT9812;
using Xunit;

namespace HVU_EGSE.Tests
{
    public class DT9812Tests
    {
        private readonly DT9812 board = new DT9812();

        // The board calls in the order MainWindow.InitUSBboard makes them.
        private void InitBoard()
        {
            Assert.True(board.SetUSBDevice("DT9812-10V(00)"));
            Assert.True(board.SetCtrSubsystem(0));
            Assert.True(board.SetAnalogInSubsystem(0));
            Assert.True(board.InitAnalogInSubSystem(DataFlow.Continuous));
            Assert.True(board.SetAnalogOutSubsystem(0));
            Assert.True(board.InitAnalogOutSubSystem(DataFlow.SingleValue));
            Assert.True(board.SetDigIOSubsystem(0));
            Assert.True(board.InitAnalogInSubSystem(DataFlow.SingleValue));
        }

        [Fact]
        public void BoardSetsUpByNameAndRefusesAnUnknownOne()
        {
            InitBoard();

            Assert.False(board.SetUSBDevice("DT9812-2.5V(00)"));
        }

        [Fact]
        public void WrittenSetpointComesBackAveragedInHousekeeping()
        {
            InitBoard();
            Assert.True(board.SetAnalog(0, 1.5));
            Assert.True(board.SetAnalog(1, -2.0));

            Assert.True(board.Start_Analog_Readout());
            Stopwatch wait = Stopwatch.StartNew();
            // Polls every 10 ms until at least two buffers have completed, giving up after five
            // seconds; the assertion after stopping catches that timeout case.
            while (board.BuffersCompleted < 2 && wait.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            Assert.True(board.Stop_Analog_Readout());

            Assert.True(board.BuffersCompleted >= 2);
            // The values written to outputs 0 and 1 are expected back on inputs 0 and 1 to nine
            // decimal places, and input 2, with nothing written, reads zero.
            Assert.Equal(1.5, board.status.An_IN[0], 9);
            Assert.Equal(-2.0, board.status.An_IN[1], 9);
            Assert.Equal(0, board.status.An_IN[2], 9);
        }

        [Fact]
        public void AnalogInputFailsWithAClockTheBoardCannotMake()
        {
            InitBoard();
            // This is set after InitBoard, so only the following init and start see a rate the
            // test expects the board to reject.
            board.clockfreq = 100000;

            Assert.False(board.InitAnalogInSubSystem(DataFlow.Continuous));
            Assert.False(board.Start_Analog_Readout());
        }

        [Fact]
        public void DigitalValueMinusOneIsNotWritten()
        {
            InitBoard();

            Assert.False(board.WriteDigValue(-1));
            Assert.True(board.WriteDigValue(0x04));
        }

        [Fact]
        public void TimerSettingsNeedACounter()
        {
            // The board is fresh, so no counter subsystem has been selected and the call is
            // expected to fail; the same call succeeds once InitBoard has run SetCtrSubsystem(0).
            Assert.False(board.SetTimerSettings(CounterMode.RateGenerator, GateType.None, DataFlow.Continuous,
                ClockSource.Internal, 50, PulseType.HighToLow, 12000000f));

            InitBoard();
            Assert.True(board.SetTimerSettings(CounterMode.RateGenerator, GateType.None, DataFlow.Continuous,
                ClockSource.Internal, 50, PulseType.HighToLow, 12000000f));
        }
    }
}
