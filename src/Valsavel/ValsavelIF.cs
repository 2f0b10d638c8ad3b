using System;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Schema;

using NLog;
using Serialport;

namespace Valsavel
{
    // Interface class for the Module Valsavel MCP voltage supply



    // ==============================================================
    public class ValsavelIF
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        private DispatcherTimer CmdTimer;
        private static DispatcherTimer BusyTimer;
        private int ResponseTimeout;//msec
        private bool PSU_BUSY_Timeout;
        public SerialPortWrapper ValsavelserialPortWrapper;

        private const string cs_GET_SCREEN_Voltage = "HVU GET SCREENHK";

        public string ReceivedString = "";

        public const int UNIT1 = 1;
        public const int UNIT2 = 2;
        public const int UNIT3 = 3;

        public string RxBuffer;
        public bool SerialPortBusy;

        // Closing the comport if this is necessary

        public void CloseComport()
        {
            if (ValsavelserialPortWrapper != null && ValsavelserialPortWrapper._serialPort1 != null)
                if (ValsavelserialPortWrapper._serialPort1.IsOpen)
                {
                    if (CmdTimer != null)
                        StopCmdTimer();
                    ValsavelserialPortWrapper._serialPort1.Close();
                }
        }

        // Appends the received text to the buffer and processes the set commands
        // for the screen and MCP voltages
        public void ParseResponse(string text)
        {
            int len = 0;
            float value;

            RxBuffer += text;
 
            if (RxBuffer.Length > 0)
            {
               
                // Each pass either consumes the whole buffer or leaves it empty, so the loop ends
                // after one pass unless SerialPortBusy is set.
                while (RxBuffer.Length > 0 & SerialPortBusy == false)
                {
                     len = 0;
                // command received from com0com

                if (RxBuffer.StartsWith("HVU:SET_SCREEN"))
                {
                    logger.Info("Command Received from com0com: " + RxBuffer);
                    // 14 is the length of "HVU:SET_SCREEN"; everything after it is taken as the
                    // voltage text, e.g. "HVU:SET_SCREEN850" stores "850".
                    len = 14; // HVU:SET_SCREEN
                    // A prefix followed by nothing or by no number is not parsed here; the catch-all
                    // below then drops it. The number is read with '.' as decimal point, whatever
                    // the culture.
                    if (RxBuffer.Length > len && float.TryParse(RxBuffer.Substring(len), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        string remainingString = RxBuffer.Substring(len, RxBuffer.Length - len);
                        RxBuffer = RxBuffer.Remove(0);


                        status.s_Setting_Screen = remainingString;
                        SerialPortBusy = false;
                        RxBuffer = "";
                        status.d_Setting_Screen = value;


                    }
                }

                // Runs even after the screen branch; that branch clears RxBuffer only when a number
                // follows the prefix, so a bare prefix falls through to the catch-all below.
                if (RxBuffer.StartsWith("HVU:SET_MCP"))
                {
                    logger.Info("Command Received from com0com: " + RxBuffer);
                    // 11 is the length of "HVU:SET_MCP", e.g. "HVU:SET_MCP1200" stores "1200".
                    len = 11; // HVU:SET_MCP
                    if (RxBuffer.Length > len && float.TryParse(RxBuffer.Substring(len), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    {
                        string remainingString = RxBuffer.Substring(len, RxBuffer.Length - len);
                        RxBuffer = RxBuffer.Remove(0);


                        status.s_Setting_MCP = remainingString;
                        SerialPortBusy = false;
                        RxBuffer = "";
                        status.d_Setting_MCP = value;
                    }
                }
                // Any text still left, recognised or not, is copied to ReceivedString and
                // discarded, so a command split across two receive events is lost.
                if (RxBuffer != "")
                {

                    SerialPortBusy = false;
                    ReceivedString = RxBuffer;
                    try
                    {
                        if (RxBuffer != "")
                            RxBuffer = RxBuffer.Remove(0);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error Serial Character Received: " + RxBuffer + ex.Message);
                    }
                }


                } // while end
                if (SerialPortBusy)
                    ReceivedString = RxBuffer;

            }
        }


        // Stopping the busy timer

        public void StopBusyTimer()
        {
            if (BusyTimer != null) BusyTimer.Stop();
            PSU_BUSY_Timeout = false;

        }

        // Starting the command timer

        public void StartCMdTimer()
        {
            // Creates a new timer on each call; the previous one must be stopped first, as
            // SetComport and CloseComport do.
            CmdTimer = new DispatcherTimer();
            CmdTimer.Tick += new EventHandler(CmdTimer_Tick);
            // A 1 ms interval; DispatcherTimer ticks on the UI thread, so parsing runs there as
            // fast as the dispatcher allows.
            CmdTimer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            CmdTimer.Start();
        }

        // Stopping the timer

        public void StopCmdTimer()
        {
            // Throws if StartCMdTimer has never run; callers check CmdTimer for null first.
            CmdTimer.Stop();
        }

        // At time out we call the check functions

        private void CmdTimer_Tick(object sender, EventArgs e)
        {
           checkCmdStack();
            // Lets WPF re-evaluate command CanExecute states after each poll.
            CommandManager.InvalidateRequerySuggested();
        }

        // Function that checks the stack

        public void checkCmdStack()
        {
          
            // Called with empty text: nothing is appended and only text already in RxBuffer is
            // handled.
            ParseResponse("");
        }

        // Status of the power supply

        public TStatus status = new TStatus();




        public class TStatus
        
           {
            public bool com0comactive;
            public double d_Setting_MCP;
            public double d_Setting_Screen = 10;
            public string s_Setting_Screen = "10";
            public string s_Setting_MCP = "0";

        }
        private delegate void ReceiveData(object sender, string msg);


        // function that is called when a string is received

        private void OnDataReceived(object sender, string text)
        {

           
                ParseResponse(text);

         
        }
        //function that sets the comport
        public bool SetComport(string strPort)
        {


            try
            {
                // Polling stops before the old port is closed and disposed, so no tick reads from
                // it while it is torn down.
                if (CmdTimer != null)
                    StopCmdTimer();
                if (ValsavelserialPortWrapper != null)
                {
                    if (ValsavelserialPortWrapper._serialPort1.IsOpen)
                        ValsavelserialPortWrapper._serialPort1.Close();
                    ValsavelserialPortWrapper.Dispose();
                }
                ValsavelserialPortWrapper = new SerialPortWrapper();

                // The handler is attached before InitSerialPort so data arriving right after
                // opening reaches ParseResponse.
                ValsavelserialPortWrapper.DataReceived += OnDataReceived;
                ValsavelserialPortWrapper.InitSerialPort(strPort);
               


                StartCMdTimer();

                return true;
            }
            catch
            {
                // Any failure while replacing or opening the port reports false; the timer then
                // stays stopped.
                return false;
            }
        }
    }
}
