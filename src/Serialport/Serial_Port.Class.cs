using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Timers;
using NLog;

namespace Serialport
{
    using System;
    using System.IO.Ports;

    public class SerialPortWrapper : IDisposable
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        public string ReceivedLine;
       public delegate void DataReceivedDelegate(object sender, string text);
 
        // this is the function that has to be set up from outside to receive the read lines
        public DataReceivedDelegate DataReceived;
        
        private const int INI_BOARD_01 = 0x0B;
        private const int GET_DIGITPIN = 0x11;
        private const int SET_FLEXFLAG = 0x15;
        
 
        public SerialPort _serialPort1;
        private bool _disposed;
 
        /// <summary>
        /// Runs on a thread-pool thread. ReadLine blocks until "\r\n" arrives or 200 ms have
        /// passed, and every line already received is handed on. DataReceived must be assigned
        /// before the port is opened, otherwise the call throws, and that exception is logged and
        /// shown in a message box.
        /// </summary>
        private void Receive(Object sender, SerialDataReceivedEventArgs e)
        {
            if (_serialPort1.IsOpen)
            {
                try
                {
                    do
                    {
                        ReceivedLine = _serialPort1.ReadLine();
                        DataReceived(this, ReceivedLine);
                    } while (_serialPort1.IsOpen && _serialPort1.BytesToRead > 0);

                    // this is the caller function that has been set up where 
                    // this class is used
                }
                catch (Exception Ex)
                {
                   MessageBox.Show(Ex.ToString());
                   logger.Error(Ex.ToString());
                }
            }
        }
 
        private void DisplayText(string text)
        {
        
 
        }
 
        public void InitSerialPort(string strPort)
        {
            // A port from an earlier call is closed and released before it is replaced.
            if (_serialPort1 != null)
                _serialPort1.Dispose();
            _serialPort1 = new SerialPort();
            Open(strPort);
        }


        /// <summary>
        /// The port settings apply only if the port is not already open. The handler is attached
        /// after Open, so calling this again on an open port does nothing. Errors are only logged,
        /// so the caller cannot tell whether the open succeeded.
        /// </summary>
        private void Open(string strPort)
        {
            try
            {
                if (!(_serialPort1.IsOpen))
                {

                    _serialPort1.PortName = strPort;
                    _serialPort1.BaudRate = 19200;
                    _serialPort1.ReceivedBytesThreshold = 1;
                    _serialPort1.NewLine = "\r\n";
                    _serialPort1.Parity = Parity.None;
                    _serialPort1.StopBits = StopBits.One;
                    _serialPort1.DataBits = 8;
                    _serialPort1.Handshake = Handshake.None;
                    _serialPort1.ReadTimeout = 200;
                    _serialPort1.WriteTimeout = 50;
                                
                    _serialPort1.Open();
                   
                    _serialPort1.DataReceived += new SerialDataReceivedEventHandler(Receive);
                    
                    logger.Info("Com Port Opened: " + strPort);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Serial Port Access: " + ex.Message);
            }
        }

        /// <summary>
        /// Lines sent end with LF only, while received lines are expected to end with CR LF. The
        /// write is skipped without any notice when the port is closed.
        /// </summary>
        public void SerialPortWrite(string msg)
        {
            byte[] lf = { 0X0A };

            try
            {
                if (_serialPort1 != null && _serialPort1.IsOpen)
                {
                    _serialPort1.Write(msg);
                    _serialPort1.Write(lf , 0, lf.Length);
                }
                else
                { // do nothing
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error opening/writing to serial port : " + ex.Message);
            }
        }

        /// <summary>
        /// Throws NullReferenceException if InitSerialPort has not been called or after Dispose.
        /// </summary>
        public void CloseComPort()
        {
            if (_serialPort1.IsOpen)
            {
                _serialPort1.Close();
                logger.Info("Com Port Closed");
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Implements the dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Does the actual disposal: closes and disposes the serial port if it is open.
        /// </summary>
        /// <param name="disposing">disposing of managed code or not</param>
        protected virtual void Dispose(bool disposing)
        {
            
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_serialPort1 != null)
                    {
                        // The port is only closed and disposed when it is open. A port that is
                        // already closed is not disposed, only dropped.
                        if (_serialPort1.IsOpen)
                        {
                            _serialPort1.Close();
                            _serialPort1.Dispose();
                            Console.WriteLine("Object disposed.");
                        }
                    }
                }
                _serialPort1 = null;
                _disposed = true;
            }
        }
        #endregion
    }
}
