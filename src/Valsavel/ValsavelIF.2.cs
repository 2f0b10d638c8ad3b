using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenLayers.Base;
using NLog;

namespace Valsavel
{
    /// <summary>
    /// Receives SCREEN and MCP setpoints from another program over a serial link and keeps the
    /// latest values in status, which the main window polls once a second.
    /// </summary>
    public class ValsavelIF
    {
        public COMport.SerialPortWrapper ValsavelserialPortWrapper = new COMport.SerialPortWrapper();
        private Logger logger = LogManager.GetCurrentClassLogger();


        public Valsavelstatus status = new Valsavelstatus();
        string strPortName_Valsavel;
        string strComRcvBuffer_Valsavel="";

        public void logger_Writelogger(logtype Alogtype, string text)
        {
            if (logger != null)
            {
                switch (Alogtype)
                {
                    case logtype.Fatal:
                        logger.Fatal(text);
                        break;

                    case logtype.Error:
                        logger.Error(text);
                        break;
                    case logtype.Warn:
                        logger.Warn(text);
                        break;
                    case logtype.Info:
                        logger.Info(text);
                        break;
                    case logtype.Debug:
                        logger.Debug(text);
                        break;
                    case logtype.Trace:
                        logger.Trace(text);
                        break;
                    default:
                        break;
                }
            }
        }



        /// <summary>
        /// Closes the port first if it is already open, then reopens it on the given name, so the
        /// port can be switched without a separate close call.
        /// </summary>
        public void SetComport(string strPort)
        {

            strPortName_Valsavel = strPort;
            try
            {

                if (ValsavelserialPortWrapper._serialPort1.IsOpen == true)
                {

                    logger_Writelogger(logtype.Info, "Com Valsavel - Try to close: " + strPortName_Valsavel);
                    ValsavelserialPortWrapper._serialPort1.Close();
                }
                if (ValsavelserialPortWrapper._serialPort1.IsOpen == false)
                {
                    ValsavelserialPortWrapper._serialPort1.PortName = strPortName_Valsavel;
                    // Line settings are 9600 baud, no parity and two stop bits; the sending
                    // program has to use the same framing.
                    ValsavelserialPortWrapper._serialPort1.BaudRate = 9600;
                    ValsavelserialPortWrapper._serialPort1.Parity = System.IO.Ports.Parity.None;
                    ValsavelserialPortWrapper._serialPort1.StopBits = System.IO.Ports.StopBits.Two;
                    // ReadLine in the receive handler waits at most 200 ms for a complete line
                    // before it throws.
                    ValsavelserialPortWrapper._serialPort1.ReadTimeout = 200;
                    ValsavelserialPortWrapper._serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(Valsavel_DataReceived);

                    ValsavelserialPortWrapper._serialPort1.Open();
                    // Drops bytes that arrived before the handler was attached, so the first
                    // parsed line is a whole one.
                    ValsavelserialPortWrapper._serialPort1.DiscardInBuffer();


                    logger_Writelogger(logtype.Info, "Com Port Open Succesful: " + ValsavelserialPortWrapper._serialPort1.PortName);
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message.ToString(), "Error");
                logger_Writelogger(logtype.Error, "Error Opening Com Port" + e.Message);
            }

            // Runs whether or not the open succeeded; a failed open is reported only through the
            // message box and the log.
            status.update_noerrors();

        }

        public void CloseComport()
        {
            try
            {

                ValsavelserialPortWrapper._serialPort1.Close();



                logger_Writelogger(logtype.Info, "Valsavel: Com Port Close Succesful: " + ValsavelserialPortWrapper._serialPort1.PortName);
            }
            catch (Exception EE)
            {
                MessageBox.Show(EE.Message, "Port Close Com Error");

            }

        }

        /// <summary>
        /// Called by SerialPort on its own worker thread, not on the UI thread, so it only writes
        /// into status and leaves the labels to the main window's timer.
        /// </summary>
        public void Valsavel_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            strComRcvBuffer_Valsavel = ValsavelserialPortWrapper._serialPort1.ReadLine();

            try
            {
              
                // lend is the index of the last character, and that character selects the target:
                // "V" for SCREEN, "M" for MCP. A line of one character or less is ignored.
                int lend = strComRcvBuffer_Valsavel.Length-1;
                string sUnit = "V";
                if ( lend > 0)
                { 
                    sUnit = strComRcvBuffer_Valsavel.Substring(lend, 1);

                    if (sUnit == "V")
                    {
                        // The number is taken as the first lend-1 characters, so one character
                        // before the unit is dropped as well. For "1200 M" (length 6, lend 5) this
                        // gives "1200".
                        string myarray = strComRcvBuffer_Valsavel.Substring(0, lend - 1);
                        status.d_Setting_Screen = Convert.ToDouble(myarray);
                        status.s_Setting_Screen = strComRcvBuffer_Valsavel.Substring(0, lend - 1) + " V";
                    }

                    if (sUnit == "M")
                    {
                        string myarray = strComRcvBuffer_Valsavel.Substring(0, lend - 1);
                        status.d_Setting_MCP = Convert.ToDouble(myarray);
                        status.s_Setting_MCP = strComRcvBuffer_Valsavel.Substring(0, lend - 1) + " V";
                    }
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message.ToString(), "Error");
                logger_Writelogger(logtype.Error, "Error receiving from Valsavel via com port");
            }
        }


    }
}
