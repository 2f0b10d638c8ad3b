/*
 * Drives a three-channel power supply over a serial port by queueing text commands and matching
 * replies to them. Public methods fill a template such as "V<n> <nrf>" with a unit number and a
 * value. They append a carriage return and add the line to CommandStack, and they return false
 * when the busy flag refuses a query. A 1 ms DispatcherTimer calls checkCmdStack, which sends the
 * head command only when no reply is pending and moves queries to ReceiveStack. ParseResponse then
 * takes whatever the port handler appended to RxBuffer as the reply to the oldest pending query
 * and stores it in the status list. SetComport must run first, since it creates the port wrapper,
 * clears RxBuffer and starts the command timer.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using Sparrow.Chart;
using Serialport;
using NLog;
using NLog.Fluent;
using System.ComponentModel.Design.Serialization;


namespace PSU_QL355TP
{
	public class QL355TP
	{
		/// <summary>
		/// Created by StartCMdTimer; each tick sends at most one queued command and then parses
		/// input. StopCmdTimer does not check this for null, so callers do.
		/// </summary>
		private DispatcherTimer CmdTimer;
		/// <summary>
		/// Static, so every instance shares one busy timer; StartBusyTimer replaces it on each
		/// call.
		/// </summary>
		static private DispatcherTimer BusyTimer;
		static private DispatcherTimer ReceiveTimer;

		
		/// <summary>
		/// Counts ParseResponse calls made while a reply is pending; it goes back to zero when a
		/// reply is handled or when it passes 100 and the pending query is dropped.
		/// </summary>
		private int ResponseTimeout;
		/// <summary>
		/// While true, AddToCommandStack refuses new commands that await a reply, so callers see
		/// false instead of queueing behind a silent device.
		/// </summary>
		private bool PSU_BUSY_Timeout;
	
		/// <summary>
		/// The serial port wrapper for the serial port that communicates with the power supply.
		/// </summary>
		public Serialport.SerialPortWrapper serialPortWrapper;

		/// <summary>
		/// Set by ParseResponse when checkTrip is on and a limit status reply has any bit above bit
		/// 0; nothing in this class sets it back to false.
		/// </summary>
		public bool Tripped;
		/// <summary>
		/// Holds the whole limit status value that set Tripped, bit 0 included.
		/// </summary>
		public int TripFlags;
		/// <summary>
		/// Unit numbers fill the &lt;n&gt; slot; ParseResponse reads the unit back as a single
		/// character and indexes status with it minus one, so only 1 to 3 fit.
		/// </summary>
		public const int UNIT1 = 1;
		public const int UNIT2 = 2;
		public const int UNIT3 = 3;
		/// <summary>
		/// Terminator appended to every command before it is queued.
		/// </summary>
		public const string QL355TP_EOL = "\r";
		private const string QL355TP_GET_OUTPUT_Voltage = "V<n>O?";
		private const string QL355TP_GET_SET_Voltage = "V<n>?";
		private const string STATE_ON = "1";
		private const string STATE_OFF = "0";
		public const bool ON = true;
		public const bool OFF = false;

		/// <summary>
		/// In every template, &lt;n&gt; becomes the unit number and &lt;nrf&gt; the value text as
		/// given, with no range check on the value.
		/// </summary>
		private const string QL355TP_SET_Voltage = "V<n> <nrf>";
		/// <summary>
		/// The cs_ texts become each command's comment, and ParseResponse picks its branch with
		/// StartsWith on them, so editing one changes how replies are routed.
		/// </summary>
		private const string cs_SetVoltage = "Set Voltage";
		private const string QL355TP_SET_Voltage_verify = "V<n>V <nrf>";
		private const string QL355TP_SET_Over_Voltage_Protection = "OVP<n> <nrf>";
		private const string cs_SET_Over_Voltage_Protection = "Set Over Voltage protection";
		private const string QL355TP_SET_Current_Limit = "I<n> <nrf>";
		private const string cs_SetCurrent_Limit = "Set Current Limit";
		private const string QL355TP_SET_Over_Current_Protection = "OCP<n> <nrf>";
		private const string cs_SET_Over_Current_Protection = "Set Over Current protection";
		private const string QL355TP_GET_Voltage = "V<n>?";
		private const string cs_GET_Output_Voltage = "Get Output Voltage";
		private const string QL355TP_GET_Current = "I<n>?";
		private const string cs_GET_Output_Current = "Get Output Current";
		private const string QL355TP_GET_Voltage_Trip_Setting = "OVP<n>?";
		private const string cs_GET_Voltage_Trip_Setting = "Get Voltage Trip Setting";
		private const string QL355TP_GET_Current_Trip_Setting = "OCP<n>?";
		private const string cs_GET_Current_Trip_Setting = "Get Current Trip Setting";
		private const string QL355TP_GET_Output_Voltage = "V<n>O?";
		private const string QL355TP_GET_Output_Current = "I<n>O?";
		private const string QL355TP_SET_Range = "RANGE<n> <nrf>";
		private const string cs_QL355TP_SET_Range = "Set Range";
		private const string QL355TP_GET_Range = "RANGE<n>?";
		private const string cs_QL355TP_GET_Range = "Get Range";
		private const string QL355TP_SET_DeltaV = "DELTAV<n> <nrf>";
		private const string QL355TP_SET_DeltaI = "DELTAI<n> <nrf>";
		private const string QL355TP_GET_DeltaV = "DELTAV<n>?";
		private const string QL355TP_GET_DeltaI = "DELTAI<n>?";
		private const string QL355TP_INC_Voltage = "INCV<n>";
		private const string QL355TP_INC_Voltage_verify = "INCV<n>V";
		private const string QL355TP_DEC_Voltage = "DECV<n>";
		private const string QL355TP_DEC_Voltage_verify = "DECV<n>V";
		private const string QL355TP_INC_Current = "INCI<n>";
		private const string QL355TP_DEC_Current = "DECI<n>";
		private const string QL355TP_OUTPUT_ONOFF = "OP<n> <nrf>";
		private const string cs_OUTPUT_ONOFF = "Set Output";
		private const string QL355TP_OUTPUTALL_ONOFF = "OPALL <nrf>";
		private const string cs_OUTPUTALL_ONOFF = "Set all Outputs";
		private const string QL355TP_SENSE_MODE = "SENSE<n> <nrf>";
		private const string QL355TP_SET_MODE = "MODE <nrf>";
		private const string QL355TP_GET_MODE = "MODE?";
		private const string QL355TP_RESET_TRIP = "TRIPRST";
		private const string QL355TP_SET_LOKAL = "LOCAL";
		private const string cs_SET_LOKAL = "Set to LOCAL Mode";
		private const string QL355TP_QUERYANDCLEAR_LSR = "LSR<n>?";
		private const string cs_QUERYANDCLEAR_LSR = "Query and Clear Limit Status Register";
		private const string QL355TP_SET_LSE = "LSE<n> <nrf>";
		private const string cs_SET_LSE = "Set Limit Status Enable Register";
		private const string QL355TP_GET_LSE = "LSE<n>?";
		private const string QL355TP_SAVE_SETUP = "SAV<n> <nrf>";
		private const string QL355TP_RECALL_SETUP = "RCL<n> <nrf>";
		private const string QL355TP_RESET = "*RST";
		private const string QL355TP_Query_Error = "EER?";
		private const string QL355TP_Query_Error_Clear = "QER?";
		private const string QL355TP_Clear_Status = "*CLS";
		private const string QL355TP_Set_StatusReg = "*ESE <nrf>";
		private const string QL355TP_Get_StatusReg = "*STB?";
		private const string cs_GET_StatusReg = "Get PSU Status Register";
		private const float MaxVoltage = 35.0f;
		private const float MinVoltage = 0.0f;
		private const float MaxCurrent = 35.0f;
		private const float MinCurrent = 0.0f;
		
		private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Receives buffer text that no pending query claims, and the buffer left over when a parse
		/// ends with SerialPortBusy still set.
		/// </summary>
		public string ReceivedString = "";
		/// <summary>
		/// OnDataReceived appends to it; ParseResponse treats everything present when it runs as
		/// one reply and does not look for a terminator.
		/// </summary>
		public string RxBuffer;

		/// <summary>
		/// First-in, first-out queue of commands waiting to be written; only the head is sent, one
		/// per tick.
		/// </summary>
		private List<TPortCommand> CommandStack = new List<TPortCommand>();
		/// <summary>
		/// Queries already written and awaiting a reply; checkCmdStack adds one only when this list
		/// is empty, so it holds at most one entry through that path.
		/// </summary>
		private List<TPortCommand> ReceiveStack = new List<TPortCommand>();
		/// <summary>
		/// When false, limit status replies are still stored but never set Tripped.
		/// </summary>
		public bool checkTrip;
		/// <summary>
		/// Set while ParseResponse handles a reply and cleared at the end of each branch; while it
		/// stays set, the parse loop does not run at all.
		/// </summary>
		public bool SerialPortBusy;
		/// <summary>
		/// One entry per unit at index unit minus one, filled with raw reply text; StatusReg is
		/// kept only in the first entry.
		/// </summary>
		public List<TStatus> status = new List<TStatus>() {new TStatus(),	new TStatus()	,new TStatus()};
		/// <summary>
		/// Values that SetDefaultValues sends; they hold the TStatus defaults until someone changes
		/// them.
		/// </summary>
		public List<TStatus> DefaultValues = new List<TStatus>() {new TStatus(),	new TStatus()	,new TStatus()};

		/// <summary>
		/// Ignores an id past the end of the queue.
		/// </summary>
		public void RemoveCommandStackAt(int id)
		{
			if (CommandStack.Count > id)
				CommandStack.RemoveAt(id);
		}

		/// <summary>
		/// Returns false without queueing a command that awaits a reply while the busy timeout is
		/// active; the caller must check the result. Commands without a reply, such as switching
		/// the outputs off, are still queued.
		/// </summary>
		public bool AddToCommandStack(string ACommand, string AComment, bool hasResponse)
		{
			if (PSU_BUSY_Timeout == true && hasResponse)
				return false;
			TPortCommand Pc = new TPortCommand();
			Pc.command = ACommand;
			Pc.comment = AComment;
			Pc.hasResponse = hasResponse;		
			// Appended at the end, so commands go out in the order they were added.
			CommandStack.Add(Pc);
			return true;
			
		}

		/// <summary>
		/// Returns null when the queue is empty or id is past its end; checkCmdStack asks only for
		/// index 0, and only after it has checked that the queue is non-empty.
		/// </summary>
		public TPortCommand GetCommandstack(int id)
		{
			if (CommandStack.Count == 0)
				return null;
			if (id <= (CommandStack.Count - 1))
				return CommandStack[id];
			else
				return null; 
		}

		/// <summary>
		/// Does nothing unless the port is open; queued commands and any pending query are
		/// discarded, so replies to earlier queries are never stored.
		/// </summary>
		public void CloseComport()
		{
			
			if (serialPortWrapper._serialPort1 != null && serialPortWrapper._serialPort1.IsOpen)
			{
				if (CmdTimer != null)
				{
					StopCmdTimer();
				}
				CommandStack.Clear();
				ReceiveStack.Clear();
				serialPortWrapper._serialPort1.Close();
			}
		}

		/// <summary>
		/// checkCmdStack calls this just before it writes a query, so the reply can be matched to
		/// it.
		/// </summary>
		public void AddtoReceiveStack(TPortCommand PortCommand)
		{
			ReceiveStack.Add(PortCommand);
		}
		public int GetCommandstacksize()
		{
			if (CommandStack != null)
				return CommandStack.Count;
			else
				return 0;
		}

		public int GetReceiveStacksize()
		{
			return ReceiveStack.Count;
		}

		/// <summary>
		/// Example: unit 2 queues "LSR2?" plus carriage return as a query, and its reply is checked
		/// for trip bits. Returns false during the busy period.
		/// </summary>
		public bool GetLSRStatus(int unit)
		{
			string str = QL355TP_QUERYANDCLEAR_LSR;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_QUERYANDCLEAR_LSR, true);
			}
			catch
			{
				logger.Error(cs_QUERYANDCLEAR_LSR + Convert.ToString(unit));
				return false;
			}
			logger.Trace("Added to Queue:Query and Clear Limit Status Register" + str);
			return result;
		}



		/// <summary>
		/// Example: unit 1 and value "12.5" queue "V1 12.5" plus carriage return. No reply is
		/// expected, so the busy flag does not block it. An exception while building the text is
		/// logged and reported as false.
		/// </summary>
		public bool SetVoltage(int unit, string value)
		{
			string str = QL355TP_SET_Voltage;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", value);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SetVoltage, false);
			}
			catch
			{
				logger.Error(cs_SetVoltage + Convert.ToString(unit) + value);
				return false;
			}
			logger.Trace("Added to Queue:Set Voltage" + str);
			return result;
		}
		public bool SetOverVoltage_Protection(int unit, string value)
		{
			string str = QL355TP_SET_Over_Voltage_Protection;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", value);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SET_Over_Voltage_Protection, false);
			}
			catch
			{
				logger.Error(cs_SET_Over_Voltage_Protection + Convert.ToString(unit) + value);
				return false;
			}
			logger.Trace("Added to Queue:Set Over Voltage protection" + str);
			return result;
		}
		public bool SetOverCurrent_Protection(int unit, string value)
		{
			string str = QL355TP_SET_Over_Current_Protection;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", value);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SET_Over_Current_Protection, false);
			}
			catch
			{
				logger.Error(cs_SET_Over_Current_Protection + Convert.ToString(unit) + value);
				return false;
			}
			logger.Trace("Added to Queue:Set Over Current protection" + str);
			return result;
		}

		public bool SetCurrent_Limit(int unit, string value)
		{
			
			string str = QL355TP_SET_Current_Limit;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", value);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SetCurrent_Limit, false);
			}
			catch
			{
				logger.Error(cs_SetCurrent_Limit + Convert.ToString(unit) + value);
				return false;
			}
			logger.Trace("Added to Queue:Set Current Limit" + str);
			return result;
		}


		/// <summary>
		/// The status register query has no unit slot, so ParseResponse stores its reply in
		/// status[0].
		/// </summary>
		public bool GetStatus()
		{

			// Get PSU Status Register
			string str = QL355TP_Get_StatusReg;
			bool result;
			try
			{
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_GET_StatusReg, true);
			}
			catch
			{
				logger.Error(cs_GET_StatusReg );
				return false;
			}
			logger.Debug("Added to Queue:Get PSU Status Register" + str);
			return result;

		}


		/// <summary>
		/// ParseResponse reads the unit from the second character of the command, so "V3O?" fills
		/// status[2].Output_Voltage.
		/// </summary>
		public bool GetOutput_Voltage(int unit)
		{
			string str = QL355TP_GET_Output_Voltage;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_GET_Output_Voltage, true);
			}
			catch
			{
				logger.Error(cs_GET_Output_Voltage + Convert.ToString(unit));
				return false;
			}
			logger.Debug("Added to Queue:Get Output Voltage" + str);
			return result;
		}
		/// <summary>
		/// The unit is read back from the second character, as for voltage, and the reply fills
		/// Output_Current.
		/// </summary>
		public bool GetOutput_Current(int unit)
		{
			string str = QL355TP_GET_Output_Current;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_GET_Output_Current, true);
			}
			catch
			{
				logger.Error(cs_GET_Output_Current + Convert.ToString(unit));
				return false;
			}
			logger.Debug("Added to Queue:Get Output Current" + str);
			return result;
		}

		/// <summary>
		/// The range text is inserted unchanged: unit 1 and "0" give "RANGE1 0".
		/// </summary>
		public bool Set_Range(int unit, string range)
		{
			string str = QL355TP_SET_Range;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", range);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_QL355TP_SET_Range, false);
			}
			catch
			{
				logger.Error(cs_QL355TP_SET_Range + Convert.ToString(unit));
				return false;
			}
			logger.Trace("Added to Queue:Set Range" + str);
			return result;
		}

		/// <summary>
		/// ParseResponse reads the unit from the sixth character of "RANGE&lt;n&gt;?".
		/// </summary>
		public bool Get_Range(int unit)
		{
			string str = QL355TP_GET_Range;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_QL355TP_GET_Range, true);
			}
			catch
			{
				logger.Error(cs_QL355TP_GET_Range + Convert.ToString(unit));
				return false;
			}
			logger.Debug("Added to Queue:Get Range" + str);
			return result;
		}

		/// <summary>
		/// The reply lands in OverCurrent_Protection with its first four characters skipped; the
		/// unit is the fourth character of "OCP&lt;n&gt;?".
		/// </summary>
		public bool Get_Current_Trip_Setting(int unit)
		{
			string str = QL355TP_GET_Current_Trip_Setting;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_GET_Current_Trip_Setting, true);
			}
			catch
			{
				logger.Error(cs_GET_Current_Trip_Setting + Convert.ToString(unit));
				return false;
			}
			logger.Debug("Added to Queue:Get Current Trip Setting" + str);
			return result;
		}

		/// <summary>
		/// Has no unit slot; the template itself is used as the comment, and no parse branch
		/// matches it, since no reply is expected.
		/// </summary>
		public bool SET_MODE(string Mode)
		{
			string str = QL355TP_SET_MODE;
			bool result;
			try
			{
				str = str.Replace("<nrf>", Mode);
				str += QL355TP_EOL;
				result = AddToCommandStack(str, QL355TP_SET_MODE, false);
			}
			catch
			{
				logger.Error(QL355TP_SET_MODE  );
				return false;
			}
			logger.Debug("Added to Queue:MODE <nrf>" + str);
			return result;
		}

		/// <summary>
		/// Sends "TRIPRST" with no unit and no reply; it leaves Tripped and TripFlags unchanged.
		/// </summary>
		public bool Reset_Trip_Setting()
		{
			string str = QL355TP_RESET_TRIP;
			bool result;
			try
			{
				str += QL355TP_EOL;
				result = AddToCommandStack(str, QL355TP_RESET_TRIP, false);
			}
			catch
			{
				logger.Error(QL355TP_RESET_TRIP);
				return false;
			}
			logger.Debug("Added to Queue:TRIPRST" + str);
			return result;
		}

		public bool Get_Voltage_Trip_Setting(int unit)
		{
			string str = QL355TP_GET_Voltage_Trip_Setting;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_GET_Voltage_Trip_Setting, true);
			}
			catch
			{
				logger.Error(cs_GET_Voltage_Trip_Setting + Convert.ToString(unit));
				return false;
			}
			logger.Debug("Added to Queue:Get Voltage Trip Setting" + str);
			return result;
		}
	
		/// <summary>
		/// Example: unit 2 with on true queues "OP2 1", and with on false queues "OP2 0".
		/// </summary>
		public bool Set_Output_ONOFF(int unit, bool on)
		{
			string str = QL355TP_OUTPUT_ONOFF;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				if (on == true)
				{
					str = str.Replace("<nrf>", STATE_ON);
				}
				else
				{
					str = str.Replace("<nrf>", STATE_OFF);
				}
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_OUTPUT_ONOFF, false);
			}
			catch
			{
				logger.Error(cs_OUTPUT_ONOFF + Convert.ToString(unit));
				return false;
			}
			logger.Trace("Added to Queue:Set Output" + str);
			return result;
		}

		/// <summary>
		/// The value is written as a decimal integer: unit 1 and 6 give "LSE1 6".
		/// </summary>
		public bool Set_LSE(int unit, int value)
		{
			string str = QL355TP_SET_LSE;
			bool result;
			try
			{
				str = str.Replace("<n>", Convert.ToString(unit));
				str = str.Replace("<nrf>", Convert.ToString(value));
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SET_LSE, false);
			}
			catch
			{
				logger.Error(cs_SET_LSE);
				return false;
			}
			logger.Info("Added to Queue:Set Limit Status Enable Register" + str);
			return result;
		}

		public bool Set_Local()
		{
			string str = QL355TP_SET_LOKAL;
			bool result;
			try
			{
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_SET_LOKAL, false);
			}
			catch
			{
				logger.Error(cs_SET_LOKAL);
				return false;
			}
			logger.Info("Added to Queue:Set to LOCAL Mode" + str);
			return result;
		}
	
		/// <summary>
		/// Has no unit slot, so one command covers every output; like every command without a
		/// reply, it is queued even during the busy period.
		/// </summary>
		public bool Set_OutputAll_ONOFF(bool on)
		{
			string str = QL355TP_OUTPUTALL_ONOFF;
			bool result;
			try
			{
				if (on == true)
				{
					str = str.Replace("<nrf>", STATE_ON);
				}
				else
				{
					str = str.Replace("<nrf>", STATE_OFF);
				}
				str += QL355TP_EOL;
				result = AddToCommandStack(str, cs_OUTPUTALL_ONOFF, false);
			}
			catch
			{
				logger.Error(cs_OUTPUTALL_ONOFF);
				return false;
			}
			logger.Trace("Added to Queue:Set all Outputs" + str);
			return result;
		}

	

		/// <summary>
		/// Runs after every send attempt and on busy timer ticks. It first checks whether the
		/// pending query has timed out. Then it takes RxBuffer as the reply to the head of
		/// ReceiveStack, or as unsolicited text when nothing is pending. Each handled reply empties
		/// RxBuffer and pops its query.
		/// </summary>
		public void  ParseResponse()
		{
			int index = 0;
			int id = 0;
			if (ReceiveStack.Count > 0)
			{
				// Counted only while a reply is awaited; on the 101st call without a reply the
				// query is dropped and the busy period starts.
				ResponseTimeout++;
				if (ResponseTimeout > 100)
				{
					ResponseTimeout = 0;
					logger.Error("Response Timeout");
					if (GetReceiveStacksize() > 0)
					{ 
						ReceiveStack.RemoveAt(0);
					}
					// Clears partial input so it is not taken as the reply to the next query.
					RxBuffer = "";
					// Blocks further queueing until the busy timer or a reply clears the flag.
					PSU_BUSY_Timeout = true;
					StartBusyTimer();
				}
				// A reply shows the device answers again, so the busy state ends.
				if (RxBuffer.Length > 0)
					StopBusyTimer();
			}
			if (RxBuffer.Length > 0 )
			{
				// Every branch empties RxBuffer, so the loop body normally runs once per call.
				while ((RxBuffer.Length > 0) && SerialPortBusy == false)
				{
				index = 0;
				if (ReceiveStack.Count > 0)
				{
						// A reply for the pending query is now in the buffer, so the timeout count
						// starts over.
						ResponseTimeout = 0;
						SerialPortBusy = true;

							if (ReceiveStack[0].comment.StartsWith(cs_GET_Output_Voltage))
							{
								// For "V1O?", Substring(1,1) is "1", so id 1 selects status[0]; a
								// failed parse leaves id at 0.
								Int32.TryParse(ReceiveStack[0].command.Substring(1, 1), out id);
								index = 0;
								{
										string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
										// Remove(0) drops everything from index 0 onward, leaving
										// an empty string.
										RxBuffer = RxBuffer.Remove(0);
										status[id - 1].Output_Voltage = substr;
										if (GetReceiveStacksize() > 0)
										{
											ReceiveStack.RemoveAt(0);
										}
										SerialPortBusy = false;
								}
							}
							else if (ReceiveStack[0].comment.StartsWith(cs_GET_Output_Current))
							{
								Int32.TryParse(ReceiveStack[0].command.Substring(1, 1), out id);
								index = 0;
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									RxBuffer = RxBuffer.Remove(0);
									status[id - 1].Output_Current = substr;
									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;
							}
							else if (ReceiveStack[0].comment.StartsWith(cs_QL355TP_GET_Range))
							{
								// "RANGE" is five characters long, so the unit digit sits at index
								// 5.
								Int32.TryParse(ReceiveStack[0].command.Substring(5, 1), out id);
								index = 0;
								if (index < RxBuffer.Length)
								{
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									RxBuffer = RxBuffer.Remove(0);
									status[id - 1].Range = substr;
									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;
								}
								else
								{
									logger.Error("PSU Get Range : Error");
								}
							}
							else if (ReceiveStack[0].comment.StartsWith(cs_GET_Current_Trip_Setting))
							{
								// "OCP" and "OVP" are three characters long, so the unit digit
								// sits at index 3.
								Int32.TryParse(ReceiveStack[0].command.Substring(3, 1), out id);
								// Skips the first four characters of the reply, or all of a shorter
								// one, before storing the value.
								index = Math.Min(4, RxBuffer.Length);
									// Example: a 10-character reply yields its last 6 characters,
									// and a 3-character reply yields an empty string.
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									RxBuffer = RxBuffer.Remove(0);
									status[id - 1].OverCurrent_Protection = substr;
									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;
							}
							else if (ReceiveStack[0].comment.StartsWith(cs_GET_Voltage_Trip_Setting))
							{
								Int32.TryParse(ReceiveStack[0].command.Substring(3, 1), out id);
								index = Math.Min(4, RxBuffer.Length);
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									RxBuffer = RxBuffer.Remove(0);
									status[id - 1].OverVoltage_Protection = substr;
									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;
							}
							else if (ReceiveStack[0].comment.StartsWith(cs_GET_StatusReg))
							{
								// Has no unit to parse; the reply always goes to the first status
								// entry.
								index = 0;
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									if (RxBuffer.Length > 0)
									{
										RxBuffer = RxBuffer.Remove(0);
									}
									status[0].StatusReg = substr;
									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;

							}
							else if (ReceiveStack[0].comment.StartsWith(cs_QUERYANDCLEAR_LSR))
							{
								// "LSR" also puts the unit digit at index 3.
								Int32.TryParse(ReceiveStack[0].command.Substring(3, 1), out id);
								index = 0;
							
									string substr = RxBuffer.Substring(index, RxBuffer.Length - index);
									RxBuffer = RxBuffer.Remove(0);

									status[id - 1].LimitStatusReg = substr;

									Int16 val = 0;
									try
									{
										// A reply that is not a whole Int16 number is logged and
										// treated as 0, which never sets Tripped.
										val = System.Convert.ToInt16(status[id - 1].LimitStatusReg);
									}
									catch (Exception ex)
									{
										logger.Error("Serial Error - Response to Query and Clear Limit Status Register: " + RxBuffer + ex.Message);
										val = 0;
									}

								// The 0xfe mask ignores bit 0. Value 1 gives 0, so there is no
								// trip. Value 4 sets Tripped with TripFlags 4, and value 5 sets it
								// with TripFlags 5.
								if (checkTrip == true )
								if ((val & 0xfe) > 0)
								{
									Tripped = true;
									TripFlags = val;
									logger.Error(" " + Convert.ToString(id) + String.Format("Trip status detected at PSU channel {0}, Flags: 0x{1:x4} ", id, TripFlags));
								}

									if (GetReceiveStacksize() > 0)
									{
										ReceiveStack.RemoveAt(0);
									}
									SerialPortBusy = false;
							}
					}
					else
					{
						// With no query pending, the buffer is handed to ReceivedString and
						// cleared.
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
					}
				}
				// SerialPortBusy is still set here only if a pending query's comment matched no
				// branch, in this call or an earlier one; the buffer then stays in place.
				if (SerialPortBusy)
				ReceivedString = RxBuffer;
			}
		}

		/// <summary>
		/// Queues fourteen commands. None expects a reply, so all are queued even during the busy
		/// period. Range is sent only for UNIT1 and UNIT2, and the individual results are ignored.
		/// </summary>
		public void SetDefaultValues()
		{
			SetVoltage(UNIT1, DefaultValues[0].Output_Voltage);
			SetCurrent_Limit(UNIT1, DefaultValues[0].Current_Limit);
			SetOverVoltage_Protection(UNIT1, DefaultValues[0].OverVoltage_Protection);
			SetOverCurrent_Protection(UNIT1, DefaultValues[0].OverCurrent_Protection);
			Set_Range(UNIT1, DefaultValues[0].Range);

			SetVoltage(UNIT2, DefaultValues[1].Output_Voltage);
			SetCurrent_Limit(UNIT2, DefaultValues[1].Current_Limit);
			SetOverVoltage_Protection(UNIT2, DefaultValues[1].OverVoltage_Protection);
			SetOverCurrent_Protection(UNIT2, DefaultValues[1].OverCurrent_Protection);
			Set_Range(UNIT2, DefaultValues[1].Range);

			SetVoltage(UNIT3, DefaultValues[2].Output_Voltage);
			SetCurrent_Limit(UNIT3, DefaultValues[2].Current_Limit);
			SetOverVoltage_Protection(UNIT3, DefaultValues[2].OverVoltage_Protection);
			SetOverCurrent_Protection(UNIT3, DefaultValues[2].OverCurrent_Protection);
			logger.Info("Set PSU to Default values");
		}

		/// <summary>
		/// Queues seven queries for units 1 and 2. Each returns false during the busy period, and
		/// the results are ignored, so parts of a poll can be skipped without notice.
		/// </summary>
		public void GetHK1()
		{
			GetOutput_Voltage(UNIT1);
			GetOutput_Voltage(UNIT2);
			GetOutput_Current(UNIT1);
			GetOutput_Current(UNIT2);
			GetStatus();
			GetLSRStatus(UNIT1);
			GetLSRStatus(UNIT2);

		}
		/// <summary>
		/// Queues six queries for units 1 and 2; their replies go through three parse branches.
		/// </summary>
		public void GetHK2()
		{
			Get_Voltage_Trip_Setting(UNIT1);
			Get_Current_Trip_Setting(UNIT1);
			Get_Voltage_Trip_Setting(UNIT2);
			Get_Current_Trip_Setting(UNIT2);
			Get_Range(UNIT1);
			Get_Range(UNIT2);
		}
		
		/// <summary>
		/// StopBusyTimer clears the flag, so the flag is set again here before the new timer
		/// starts.
		/// </summary>
		public void StartBusyTimer()
		{
			// The previous timer is stopped before a new timer and handler replace it.
			StopBusyTimer();
			PSU_BUSY_Timeout = true;
			BusyTimer = new DispatcherTimer();
			BusyTimer.Tick += new EventHandler(BusyTimer_Tick);
			BusyTimer.Interval = new TimeSpan(0, 0, 0, 1, 00); //seconds = 1	
			BusyTimer.Start();
		}

		public void StopBusyTimer()
		{
			if (BusyTimer != null)
			{
				BusyTimer.Stop();
			}
			PSU_BUSY_Timeout = false;
		}
		

		/// <summary>
		/// On each tick, an empty command queue ends the busy period; otherwise it parses input,
		/// which also ends the period as soon as any data has arrived.
		/// </summary>
		private void BusyTimer_Tick(object sender, EventArgs e)
		{

			if(CommandStack.Count == 0)
			{
				StopBusyTimer();
				return;
			}
			ParseResponse();
		}


		/// <summary>
		/// Creates a new timer on every call and does not stop an earlier one; SetComport stops the
		/// old timer first.
		/// </summary>
		public void StartCMdTimer()
		{
			CmdTimer = new DispatcherTimer();
			CmdTimer.Tick += new EventHandler(CmdTimer_Tick);
			// Ticks run on the dispatcher of the thread that called this, so the queues and
			// RxBuffer parsing share that thread with the UI code.
			CmdTimer.Interval = new TimeSpan(0, 0, 0, 0, 1); //milliseconds = 1
			CmdTimer.Start();
		}

		public void StopCmdTimer()
		{
			CmdTimer.Stop();
		}

		private void CmdTimer_Tick(object sender, EventArgs e)
		{
			checkCmdStack();
			// Makes WPF query CanExecute again, so controls bound to commands can follow the queue
			// state.
			CommandManager.InvalidateRequerySuggested();

		}
		/// <summary>
		/// Sends only when no reply is pending, so queries never overlap. A query is moved to
		/// ReceiveStack before it is written and then removed from CommandStack. While the port is
		/// closed, the head stays queued and an error is logged on every tick.
		/// </summary>
		public void checkCmdStack()
		{
				if (GetReceiveStacksize() == 0 && CommandStack.Count > 0)
				{
					if (serialPortWrapper._serialPort1.IsOpen)
					{
						TPortCommand PortCommand = GetCommandstack(0);
						{
							if (PortCommand.hasResponse == true)
							{
								AddtoReceiveStack(PortCommand);
							}
							serialPortWrapper.SerialPortWrite(PortCommand.command);
							RemoveCommandStackAt(0);
						}
					}
					else
					{
						logger.Error("Serial Port is not open !");
					}
				}
				ParseResponse();
		}


		private delegate void ReceiveData(object sender, string msg);

		private void OnDataReceived(object sender, string text)
		{
				// Each chunk from the wrapper is appended as it arrives.
				RxBuffer += text;
		}

		//
		// Summary:
		//     Sets speed,databits, stopbit and parity of the comport and open it.
		public bool SetComport( string strPort)
		{
			// Any exception returns false, and the command timer then stays stopped.
			try
			{
				// The timer is stopped first, so no tick uses the port while it is being replaced.
				if (CmdTimer != null)
				{
					StopCmdTimer();
				}
				if (serialPortWrapper != null)
				{
					if (serialPortWrapper._serialPort1.IsOpen)
					{
						serialPortWrapper._serialPort1.Close();
					}
						serialPortWrapper.Dispose();
				}
				serialPortWrapper = new SerialPortWrapper();
				// The handler is attached and the buffer is cleared before the port is set up, so
				// text left from an old port is not parsed as a reply.
				serialPortWrapper.DataReceived += OnDataReceived;
				RxBuffer = "";
				serialPortWrapper.InitSerialPort(strPort);

				StartCMdTimer(); //start new timer
				return true;
			}
			catch
			{
				return false;
			}

		}


		/// <summary>
		/// Per-unit values kept as raw reply text, so they hold whatever characters the device
		/// sends; the defaults are display strings.
		/// </summary>
		public class TStatus
		{
			public string Output_Voltage = "0.000V";
			public string Output_Current = "0.000A";
			public string Current_Limit = "0.000A";
			public string OverVoltage_Protection = "0.000V";
			public string OverCurrent_Protection = "0.000A";
			public string Range = "0";
			public bool ison = false;
			public string StatusReg = "0";
			public string LimitStatusReg = "0";
			/// <summary>
			/// Nothing in this class assigns it.
			/// </summary>
			public TLimitEventStatus LimitStatus = null;
		}

		public class TLimitEventStatus
		{
			public bool B7_notused;
			public bool B6_notused;
			public bool B5_SenseTrip;
			public bool B4_ThermalTrip;
			public bool B3_CTrip;
			public bool B2_VTrip;
			public bool B1_CLimit;
			public bool B0_VLimit;
		}

		/// <summary>
		/// command is the full line with its terminator, comment selects the parse branch, and
		/// hasResponse decides whether the command waits in ReceiveStack for a reply.
		/// </summary>
		public class TPortCommand
		{
			public string command;
			public string comment;
			public bool hasResponse;
		}
	}


}
