/*
 * Drives a ground-test bench for a high-voltage unit from one WPF window, through a USB
 * data-acquisition board (dt9812_D1), a serial power supply (ql355tp_D1) and an optional second
 * serial link (Valsavel). The board's analog outputs set the SCREEN and MCP voltages, its analog
 * inputs supply housekeeping, and its digital output word (DIGOUT) switches HVU power and the
 * safe-mode relays. Static DispatcherTimers run everything periodic on the UI thread: USB and PSU
 * housekeeping every second, log lines every ten seconds, stepwise voltage ramps, and polling of
 * the remote link's requested settings. Voltages pass through two linear calibrations, one for the
 * unit and one for the EGSE, both loaded with limits and PSU defaults from HVU_EGSE.cfg.
 * Window_Initialized must run first, because it creates dt9812_D1 and every timer that later
 * handlers use without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using NLog;

using System.IO;
using System.Data;

using System.Reflection;   // get version
using System.ComponentModel;

using Serialport;


using OpenLayers.Base;
using USB_DT9812;

using PSU_QL355TP;

using Valsavel;

using System.Collections.ObjectModel;

using Sparrow.Chart;



namespace SOLO_HVU_EGSE
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the collection the chart is bound to; USB_Device1_HK adds one point to it on every
        /// housekeeping tick.
        /// </summary>
        private ViewModel myViewModel;
        public MainWindow()
        {
            InitializeComponent();

            myViewModel = new ViewModel();
            // Binding the chart to the view model lets the points added later to Collection appear
            // on it, because ObservableCollection raises a change notification for each Add.
            mySparrowChart.DataContext = myViewModel;
        }
        #region ...ViewModel Declarations

        /// <summary>
        /// One chart sample. USB_Device1_HK fills X with DateTime.Now.ToOADate() (days as a double)
        /// and Y with the converted SCREEN voltage.
        /// </summary>
        public class Datapoint
        {
            public double X { get; set; }
            public double Y { get; set; }

            public Datapoint(double x, double y)
            {
                this.X = x;
                this.Y = y;
            }
        }

        /// <summary>
        /// Owns the observable list of chart points that the window's chart binds to.
        /// </summary>
        public class ViewModel
        {


            /// <summary>
            /// Set once in the constructor. ViewModel raises no property-change events, so
            /// assigning a new collection here later would not reach an existing binding.
            /// </summary>
            public ObservableCollection<Datapoint> Collection { get; set; }

            public ViewModel()
            {

                this.Collection =
                    new ObservableCollection<Datapoint>();

                this.GenerateDatas();

            }

            private void GenerateDatas()
            {

            }
        }
        #endregion




        /// <summary>
        /// Write index shared by both eight-slot temperature rings; it runs 0..7 and advances once
        /// per USB_Device1_HK call, after both rings are written.
        /// </summary>
        int hksmooth = 0;



        /// <summary>
        /// Header text handed to each new log file; Mainwindow_Loaded appends the assembly version
        /// to it.
        /// </summary>
        private string S_Version = "SOLAR ORBITER - EUVST / EUI / METIS - HVU CONTROL EGSE, fixed bug VOP_max config 2023_07_26";


        /// <summary>
        /// Set to the current working directory when Start_LogFile runs without a dialog; the log
        /// path is built from it.
        /// </summary>
        public string mainpath;

        /// <summary>
        /// Config reader used by ReadConfiguration, cfgFileReadItem and cfg_Getentry_double.
        /// Load_Configuration_Click reads most entries through its own local instance, but its EGSE
        /// entries go through this one via cfg_Getentry_double.
        /// </summary>
        public IniFile.CfgFile MyCfgFile;


        /// <summary>
        /// Created on first use by Start_LogFile; LogTimer_Tick writes to it only while
        /// LogFileActive_D1 is true.
        /// </summary>
        private LogFiles.LogFile LogFile_D1;

        /// <summary>
        /// Housekeeping values after HK_CONVERT has applied both calibrations; the raw voltages
        /// stay in dt9812_D1.status.An_IN.
        /// </summary>
        public class T_HVU_HK
        {
            public double VMCP;
            public double VSCREEN;
            public double IMCP;
            public double TEMP1;
            public double TEMP2;
        }

        /// <summary>
        /// Written by USB_Device1_HK, shown in the labels, and passed whole to the log file by
        /// LogTimer_Tick.
        /// </summary>
        public T_HVU_HK HVU_HK = new T_HVU_HK();

        /// <summary>
        /// Gates starting and stopping PSU_HkTimer and closing the PSU port on shutdown; with
        /// false, the PSU is never polled.
        /// </summary>
        public bool b_USE_PSU = true;


        /// <summary>
        /// Defaults only. Load_Configuration_Click replaces both from the combo boxes and builds
        /// the section names "UNIT_" + HVU_UNIT and "EGSE_" + EGSE_UNIT from them.
        /// </summary>
        public string HVU_UNIT = "UNIT_METIS_EMII";
        public string EGSE_UNIT = "EGSE#3";

        /// <summary>
        /// Data behind the raw analog-input grid; Window_Initialized builds it with one row per
        /// channel 0..7 and a text column that USB_Device1_HK overwrites.
        /// </summary>
        private DataSet _ds;
        private DataTable dt;

        /// <summary>
        /// Last eight raw readings of inputs 2 and 3, averaged before conversion. The slots start
        /// at zero, so the first seven averages are pulled toward zero: a first reading of 1.6 V
        /// averages to 0.2 V.
        /// </summary>
        private double[] TEMP1arr = new double[8];
        private double[] TEMP2arr = new double[8];

        /// <summary>
        /// Unit offsets for the temperature conversion; the matching factors sit in the HK2USB
        /// region, and Load_Configuration_Click overwrites all four.
        /// </summary>
        private double CST_HK_TEMP1_O = 0;
        private double CST_HK_TEMP2_O = 0;


        #region Min/Max values add 2021_07_06
        /// <summary>
        /// Lower bounds of the allowed ranges, used by the validate and verify methods; these
        /// defaults hold until Load_Configuration_Click reads section egse_allowed_range.
        /// </summary>
        private double cst_OC_V0_Min = 0;

        private double cst_OC_V1_Min = 0;

        private double cst_VHV_Min = 0;

        private double cst_VOP_Min = 0;

        private double cst_MCP_Min = 0;

        #endregion


        #region Min/Max values add 2021_07_10
        /// <summary>
        /// Upper bounds matching the minimums above, also replaced from egse_allowed_range. A value
        /// equal to a bound is accepted, because the tests reject only values strictly beyond it.
        /// </summary>
        private double cst_OC_V0_Max = 0.1;

        private double cst_OC_V1_Max = 0.1;

        private double cst_VHV_Max = 26;

        private double cst_VOP_Max = 7;

        /// <summary>
        /// Bounds used by Verify_SCREEN_Setting. The initial SCREEN setting of 10 in
        /// Window_Initialized sits exactly on the default minimum.
        /// </summary>
        private double cst_Screen_Min = 10;
        private double cst_Screen_Max = 8000;

        /// <summary>
        /// Upper bound used by Verify_MCP_Setting, together with cst_MCP_Min.
        /// </summary>
        private double cst_MCP_Max = 1200;


        #endregion
        #region EGSE
        //**** EGSE 1 calculations
        private double EGSE_CST_CTRL_MCP_FACTOR = 1.9862;
        /// <summary>
        /// EGSE-side factor/offset pairs: the CTRL pairs go to WriteAnalogValConvertNew for the
        /// outputs, the HK pairs to HK_CONVERT for the inputs. Each pair is combined with the unit
        /// pair of the same signal, and all of them are overwritten from the "EGSE_" section.
        /// </summary>
        private double EGSE_CST_CTRL_MCP_OFFSET = -4.1251;

        private double EGSE_CST_CTRL_SCREEN_FACTOR = 1.9773;
        private double EGSE_CST_CTRL_SCREEN_OFFSET = -4.1026;

        private double EGSE_CST_HK_MCP_F = 2.0124;
        private double EGSE_CST_HK_MCP_O = -4.1914;

        private double EGSE_CST_HK_IMCP_F = 2.0269;
        private double EGSE_CST_HK_IMCP_O = -4.2261;

        private double EGSE_CST_HK_SCREEN_F = 2.0167;
        private double EGSE_CST_HK_SCREEN_O = -4.2012;

        /// <summary>
        /// Temperature pairs of the EGSE calibration, applied in USB_Device1_HK to the eight-sample
        /// averages rather than to single readings.
        /// </summary>
        private double EGSE_CST_TEMP1_F = -584.65;
        private double EGSE_CST_TEMP1_O = 2147;

        private double EGSE_CST_TEMP2_F = -587.7;
        private double EGSE_CST_TEMP2_O = 2159.2;
        #endregion


        /// <summary>
        /// Three PSU output presets: index 0 is V1/VOP on UNIT1, index 1 is V2/VHV on UNIT2, index
        /// 2 is AUX. PSUdefaultvalues fills them, Load_Configuration_Click overwrites them, and
        /// PSU_DefineDefaultValues copies them to the device.
        /// </summary>
        public List<TStatus> PSUDefaultValues = new List<TStatus>()
        {
            new TStatus(),
            new TStatus(),
            new TStatus()
        };


        /// <summary>
        /// One PSU output's settings, kept as strings so they can be copied unchanged into
        /// ql355tp_D1.DefaultValues and sent as command values.
        /// </summary>
        public class TStatus
        {
            public bool ison = false;

            public string Output_Voltage = "0.000V";
            public string Output_Current = "0.000A";
            public string Current_Limit = "0.000A";
            public string OverVoltage_Protection = "0.000V";
            public string OverCurrent_Protection = "0.000A";

            /// <summary>
            /// Set for V1 and V2 only; no code here sets or copies an AUX range.
            /// </summary>
            public string Range = "0";
        }

        /// <summary>
        /// State of one ramped output. The dialog methods set GoalVal and Ramp,
        /// SetScreenVoltage_Timer_Tick and SetMCPVoltage_Timer_Tick step ActualVal toward GoalVal,
        /// and setting GoalVal to ActualVal ends a ramp at the next tick.
        /// </summary>
        public class TVoltageSetting
        {
            public bool Active;
            public double GoalVal;
            /// <summary>
            /// Largest change in volts per ramp step; Ramp_Calc_* clamps the last step to the goal.
            /// </summary>
            public double Ramp;
            /// <summary>
            /// Last value written to the analog output; Set_ScreenVoltage and Set_MCPVoltage update
            /// it only when the write succeeded. Each verify method compares against the other
            /// channel's ActualVal.
            /// </summary>
            public double ActualVal;
            /// <summary>
            /// Candidate value for the next write. The verify methods set it as a side effect, to
            /// the value when it passes and to ActualVal when the ordering test fails.
            /// </summary>
            public double NextStep;
            public bool Waittofinish;
            /// <summary>
            /// Tick countdown. The ramp steps when it reaches 0 and is then reset to 2, so with
            /// one-second timers a step happens every two seconds.
            /// </summary>
            public int s_down;

        }



        /// <summary>
        /// Drives analog output channel 0 through Set_ScreenVoltage; SETTING_MCP below drives
        /// channel 1 through Set_MCPVoltage.
        /// </summary>
        public TVoltageSetting SETTING_SCREEN = new TVoltageSetting();

        public TVoltageSetting SETTING_MCP = new TVoltageSetting();

        /// <summary>
        /// Created in Window_Initialized if not already present. Many handlers dereference it
        /// without a null check and rely on that.
        /// </summary>
        private DT9812 dt9812_D1;
        private NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps one to one onto NLog levels in Writelogger.
        /// </summary>
        public enum logtype
        {
            Fatal,
            Error,
            Warn,
            Info,
            Debug,
            Trace

        }

        /// <summary>
        /// Emits one sample message at each level, first plain and then with format arguments.
        /// Which of them appear depends on the NLog configuration.
        /// </summary>
        public void WriteTestLog()
        {
            logger.Trace("Sample trace message");
            logger.Debug("Sample debug message");
            logger.Info("Sample informational message");
            logger.Warn("Sample warning message");
            logger.Error("Sample error message");
            logger.Fatal("Sample fatal error message");


            // Written at Info level even though the text says fatal.
            logger.Log(NLog.LogLevel.Info, "Sample fatal error message");
            // alternatively you can use the following overloads

            int k = 42;
            int l = 100;

            logger.Trace("Sample trace message, k={0}, l={1}", k, l);
            logger.Debug("Sample debug message, k={0}, l={1}", k, l);
            logger.Info("Sample informational message, k={0}, l={1}", k, l);
            logger.Warn("Sample warning message, k={0}, l={1}", k, l);
            logger.Error("Sample error message, k={0}, l={1}", k, l);
            logger.Fatal("Sample fatal error message, k={0}, l={1}", k, l);


            logger.Log(NLog.LogLevel.Info, "Sample fatal error message, k={0}, l={1}", k, l);

        }





        /// <summary>
        /// Sends text to NLog at the chosen level and then to Statusbar_Textout. When logger is
        /// null, nothing is logged or shown.
        /// </summary>
        public void Writelogger(logtype Alogtype, string text)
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

                Statusbar_Textout(text);
            }

        }



        /// <summary>
        /// Reads counter mode, gate, pulse width, pulse polarity and rate from the controls and
        /// hands them to the board in one SetTimerSettings call. b_Start is enabled only when that
        /// call succeeds.
        /// </summary>
        private void Apply_CounterSettings(int device)
        {
            CounterMode counterMode;
            GateType gateType;
            DataFlow dataflow;
            ClockSource clockSource;
            Single rate;

            EnumConverter modeConverter = new EnumConverter(typeof(CounterMode));
            // The combo items are enum names added in Window_Initialized, so EnumConverter maps
            // them straight back; a name the enum does not have would throw here.
            counterMode = (CounterMode)modeConverter.ConvertFromString(modeComboBox.SelectedItem.ToString());

            EnumConverter gateConverter = new EnumConverter(typeof(GateType));
            gateType = (GateType)gateConverter.ConvertFromString(cboGate.SelectedItem.ToString());
            // Data flow and clock source are fixed; only mode, gate, width, polarity and rate come
            // from the form.
            dataflow = DataFlow.Continuous;
            clockSource = ClockSource.Internal;

            // short.Parse throws on text that is not a number in -32768..32767, and nothing here
            // catches it.
            short sPulseWidth = short.Parse(txtPulseWidth.Text);
            PulseType pType;
            if (rb_hightolow.IsChecked.Value == true)
            {
                pType = PulseType.HighToLow;
            }
            else
            {
                pType = PulseType.LowToHigh;
            }

            // Only device 1 is handled; for any other value nothing is applied and b_Start stays
            // as it was.
            if (device == 1)
            {
                rate = Single.Parse(tb_Rate.Text);
                if (dt9812_D1.SetTimerSettings(counterMode, gateType, dataflow, clockSource, sPulseWidth, pType, rate) == true)
                {
                    b_Start.IsEnabled = true;
                }
            }
        }

        private void b_Apply_Click(object sender, RoutedEventArgs e)
        {
            Apply_CounterSettings(1);
        }
        #region USB_DT9812
        /// <summary>
        /// Refills cb_USBDeviceList with the board names the device manager reports, logs each one,
        /// and selects the first so InitUSBboard has a name to use.
        /// </summary>
        private void GetDT9812USBDeviceNames()
        {
            String[] nameList;

            cb_USBDeviceList.Items.Clear();
            Writelogger(logtype.Info, "USB DT9812: Checking for available Devices");

            nameList = this.dt9812_D1.deviceMgr.GetDeviceNames();
            foreach (string name in nameList)
            {
                Writelogger(logtype.Info, "USB DT9812: Found Device: " + name);
                cb_USBDeviceList.Items.Add(name);
            }
            Writelogger(logtype.Info, "USB DT9812: Found " + nameList.Length.ToString()+ " Devices");

            // Selects the first name so that InitUSBboard and USB9812_SetUSBDevice_Click have a
            // SelectedItem to pass on.
            cb_USBDeviceList.SelectedIndex = 0;
        }

        #region Valsavel_Begin
        /// <summary>
        /// Second serial link, created on first open by ValsavelIF_Init. Its status holds the
        /// SCREEN and MCP values the other side has requested, which ValsavelCheck_Timer_Tick
        /// compares with the local goals.
        /// </summary>
        private Valsavel.ValsavelIF Valsavel;

        /// <summary>
        /// Creates the link object only once, so a later open reuses the same instance and its
        /// status values.
        /// </summary>
        private void ValsavelIF_Init()
        {
            if (Valsavel == null)
            {
                Valsavel = new Valsavel.ValsavelIF();
            }
        }
        #endregion


        private QL355TP ql355tp_D1; //PSU 
        /// <summary>
        /// Creates the PSU object without opening a port; PSU_Open_ComPort_D1 opens it later.
        /// </summary>
        private void PSU_Init()
        {
            if (ql355tp_D1 == null)
            {
                ql355tp_D1 = new QL355TP();
            }
        }

        /// <summary>
        /// Sets up the USB board and creates the PSU object, but leaves the PSU port closed.
        /// </summary>
        private void InitAll_D1()
        {
            this.InitUSBboard();
            PSU_Init();
        }
		
		/// <summary>
		/// Creates the board object if needed, probes it, and sets the counter clock from tb_Rate.
		/// Returns false only on OlException.
		/// </summary>
		private bool InitDigitalIO()
        {
            try
            {
				if (dt9812_D1 == null)
                {
                    dt9812_D1 = new USB_DT9812.DT9812();
                }
				
                // The returned count is not kept; an OlException thrown here ends the method
                // through the catch with false.
                dt9812_D1.device.GetNumSubsystemElements(SubsystemType.DigitalOutput);

                // A tb_Rate text that does not parse raises FormatException, which the catch below
                // does not handle, so it leaves this method.
                dt9812_D1.ctSS.Clock.Frequency = float.Parse(tb_Rate.Text);


                b_Stop.IsEnabled = true;
                b_Apply.IsEnabled = true;
                l_BaseClockFreq.Content = "Base Clock Freq : " + dt9812_D1.ctSS.Clock.BaseClockFrequency.ToString() + " Hz";

                return true;

            }
            catch (OlException olEx)
            {
                Writelogger(logtype.Error, "during stopping ctSS: " + olEx);
                return false;
            }
		}
        /// <summary>
        /// Brings up the USB board in a fixed order: device, counter, analog in, analog out,
        /// digital I/O, then a single-value test read. It returns whether every step succeeded.
        /// </summary>
        private bool InitUSBboard()
        {
            // DevIndex is fixed to 1, so the first term of the chain below is always true.
            int DevIndex = 1;    // DevIndex -> DT9812USB(0)/Tseries 1 /ET-eDAq 2

            bool InitResult;

            if (dt9812_D1 == null)
            {
                dt9812_D1 = new USB_DT9812.DT9812();
            }


            // Each step runs only when every earlier one returned true. The first false skips the
            // rest and leaves InitResult false.
            InitResult = (DevIndex != 0) && dt9812_D1.SetUSBDevice((string)cb_USBDeviceList.SelectedItem);
            // tb_Element selects the counter element; int.Parse throws on non-numeric text, and
            // nothing here catches it.
            InitResult = InitResult && dt9812_D1.SetCtrSubsystem(int.Parse(this.tb_Element.Text));  //0 or 1 
            InitResult = InitResult && dt9812_D1.SetAnalogInSubsystem(0);
            // Analog input starts in Continuous mode here. Test_AnalogSubsystem_SingleValue
            // re-initialises it as SingleValue, and ApplyAnalogSettings later switches back to
            // continuous.
            InitResult = InitResult && dt9812_D1.InitAnalogInSubSystem(OpenLayers.Base.DataFlow.Continuous);
            InitResult = InitResult && dt9812_D1.SetAnalogOutSubsystem(0);
            InitResult = InitResult && dt9812_D1.InitAnalogOutSubSystem(OpenLayers.Base.DataFlow.SingleValue);
				
            InitResult = InitResult && InitDigitalIO();
            InitResult = InitResult && dt9812_D1.SetDigIOSubsystem(0);



            // Also fills the gain combo and the raw-value boxes for channels 0..2.
            InitResult = InitResult && Test_AnalogSubsystem_SingleValue();


            // Runs whether or not InitResult is true. Goals that pass verification are written at
            // once without a ramp, so the outputs start at the current SCREEN and MCP goals.
            if (tb_SET_SCREEN_Validate(this) == true)
            {
                this.Set_ScreenVoltage(SETTING_SCREEN.GoalVal);
            }
            if (tb_SET_MCP_Validate(this) == true)
            {
                this.Set_MCPVoltage(SETTING_MCP.GoalVal);
            }



            // The status label turns green even when InitResult is false; only the return value
            // reports a failure.
            Label_DT9812_Status.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
            Label_DT9812_Status.Content = "Initialized";
            return InitResult;

        }

        private void Btn_Init_Click(object sender, RoutedEventArgs e)
        {
            this.InitUSBboard();
        }

        /// <summary>
        /// dt9812_D1 exists once Window_Initialized has run; the counter still needs settings from
        /// Apply_CounterSettings, which is what enables this button.
        /// </summary>
        private void b_Start_Click(object sender, RoutedEventArgs e)
        {
            dt9812_D1.Start_Timer_Counter();

        }

        private void b_Stop_Click(object sender, RoutedEventArgs e)
        {
            this.Stop_TimerCounter();
        }

        /// <summary>
        /// Applies the selected counter mode to the board straight away. The guard skips this until
        /// the counter subsystem has been set.
        /// </summary>
        private void modeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dt9812_D1.ctSS == null)
            {
                return;
            }

            try
            {
                EnumConverter converter = new EnumConverter(typeof(CounterMode));
                dt9812_D1.ctSS.CounterMode = (CounterMode)converter.ConvertFromString(modeComboBox.SelectedItem.ToString());
            }
            catch (OlException olEx)
            {
                // Going back to the first item fires this handler again, which applies the first
                // mode.
                modeComboBox.SelectedIndex = 0;
                MessageBox.Show(olEx.Message, "Error");
                Writelogger(logtype.Error, "USB DT9812 - " + olEx.Message);
            }
        }

        /// <summary>
        /// Same pattern as the mode combo, for the gate type.
        /// </summary>
        private void cboGate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dt9812_D1.ctSS == null)
            {
                return;
            }
            try
            {
                EnumConverter gateConverter = new EnumConverter(typeof(OpenLayers.Base.GateType));
                dt9812_D1.ctSS.GateType = (GateType)gateConverter.ConvertFromString(cboGate.SelectedItem.ToString());
            }
            catch (OlException olEx)
            {
                cboGate.SelectedIndex = 0;
                MessageBox.Show(olEx.Message, "Error");
                Writelogger(logtype.Error, "USB DT9812 - " + olEx.Message);
            }
        }

        /// <summary>
        /// Applies tb_Rate to the counter clock. The text turns black only on success; after a
        /// failed parse or a board rejection it stays red from TextChanged.
        /// </summary>
        private void tb_Rate_Validate(object sender)
        {
            try
            {


                dt9812_D1.ctSS.Clock.Frequency = float.Parse(this.tb_Rate.Text);
                this.tb_Rate.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "USB DT9812 - " + ol.Message);
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                // Problem with the input, returning a flag value.
            }
        }

        /// <summary>
        /// Leaving the box applies the rate just as Enter does.
        /// </summary>
        private void tb_Rate_LostFocus(object sender, RoutedEventArgs e)
        {
            this.tb_Rate_Validate(this);
        }

        /// <summary>
        /// Red marks a value typed but not yet applied; tb_Rate_Validate turns it black once
        /// applied.
        /// </summary>
        private void tb_Rate_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_Rate.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        private void tb_Rate_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.tb_Rate_Validate(this);
            }
        }
        #endregion   //USB_DT9812


        //get value from input box
        int get_value(string str)
        {
            // Parses an integer from an input box, with '#' marking hex: "#1F" becomes "1F" and
            // returns 31. Only the first '#' is removed. A FormatException returns -1, which
            // cannot be told apart from a typed -1. An OverflowException is not caught.
            try
            {
                //handle hex numbers
                string mystring = str;
                int index = str.IndexOf("#");
                if (index != -1)
                {
                    mystring = mystring.Remove(index, 1);
                    return (int.Parse(mystring, System.Globalization.NumberStyles.HexNumber));
                }
                else
                    return (int.Parse(mystring, System.Globalization.NumberStyles.Integer));
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Writelogger(logtype.Error, err.Message);
                return -1;
            }
        }


        /// <summary>
        /// Built-in PSU presets used until Load_Configuration_Click replaces them from the config
        /// file; AUX gets no Range.
        /// </summary>
        private void PSUdefaultvalues()
        {
            //V1
            PSUDefaultValues[0].Output_Voltage = "10.0";
            PSUDefaultValues[0].Current_Limit = "0.3";
            PSUDefaultValues[0].OverCurrent_Protection = "0.2";
            PSUDefaultValues[0].OverVoltage_Protection = "12";
            PSUDefaultValues[0].Range = "1";

            //V2
            PSUDefaultValues[1].Output_Voltage = "25.0";
            PSUDefaultValues[1].Current_Limit = "0.200";
            PSUDefaultValues[1].OverCurrent_Protection = "0.5";
            PSUDefaultValues[1].OverVoltage_Protection = "33";
            PSUDefaultValues[1].Range = "1";

            //AUX
            PSUDefaultValues[2].Output_Voltage = "5.0";
            PSUDefaultValues[2].Current_Limit = "0.200";
            PSUDefaultValues[2].OverCurrent_Protection = "0.5";
            PSUDefaultValues[2].OverVoltage_Protection = "5.5";

            //HVU
            tb_Set_VHV.Text = PSUDefaultValues[1].Output_Voltage;
            // VHV shows preset 1 and VOP preset 0, the same mapping tb_SET_VHV_Validate (UNIT2)
            // and tb_SET_VOP_Validate (UNIT1) use.
            tb_Set_VOP.Text = PSUDefaultValues[0].Output_Voltage;
        }

        /// <summary>
        /// Copies the three presets into the PSU object's defaults, which SetDefaultValues later
        /// sends. ql355tp_D1 must already exist. The AUX range is not copied, so the device object
        /// keeps its own.
        /// </summary>
        private void PSU_DefineDefaultValues()
        {
            //V1
            ql355tp_D1.DefaultValues[0].Output_Voltage = PSUDefaultValues[0].Output_Voltage;
            ql355tp_D1.DefaultValues[0].Current_Limit = PSUDefaultValues[0].Current_Limit;
            ql355tp_D1.DefaultValues[0].OverCurrent_Protection = PSUDefaultValues[0].OverCurrent_Protection;
            ql355tp_D1.DefaultValues[0].OverVoltage_Protection = PSUDefaultValues[0].OverVoltage_Protection;
            ql355tp_D1.DefaultValues[0].Range = PSUDefaultValues[0].Range;

            //V2
            ql355tp_D1.DefaultValues[1].Output_Voltage = PSUDefaultValues[1].Output_Voltage;
            ql355tp_D1.DefaultValues[1].Current_Limit = PSUDefaultValues[1].Current_Limit;
            ql355tp_D1.DefaultValues[1].OverCurrent_Protection = PSUDefaultValues[1].OverCurrent_Protection;
            ql355tp_D1.DefaultValues[1].OverVoltage_Protection = PSUDefaultValues[1].OverVoltage_Protection;
            ql355tp_D1.DefaultValues[1].Range = PSUDefaultValues[1].Range;

            //AUX
            ql355tp_D1.DefaultValues[2].Output_Voltage = PSUDefaultValues[2].Output_Voltage;
            ql355tp_D1.DefaultValues[2].Current_Limit = PSUDefaultValues[2].Current_Limit;
            ql355tp_D1.DefaultValues[2].OverCurrent_Protection = PSUDefaultValues[2].OverCurrent_Protection;
            ql355tp_D1.DefaultValues[2].OverVoltage_Protection = PSUDefaultValues[2].OverVoltage_Protection;

            //HVU
            tb_Set_VHV.Text = ql355tp_D1.DefaultValues[1].Output_Voltage;
            tb_Set_VOP.Text = ql355tp_D1.DefaultValues[0].Output_Voltage;
        }

        /// <summary>
        /// Opens the PSU port and, if it really opened, loads the presets, switches all outputs off
        /// and sends the defaults, in that order so the device never runs with stale settings.
        /// </summary>
        private void PSU_Open_ComPort_D1(string strPort)
        {
            if (ql355tp_D1 == null)    //check if com and psu exist
            {
                this.PSU_Init();
            }
            // A null strPort, from a combo with no selection, goes straight into SetComport.
            this.ql355tp_D1.SetComport(strPort);

            if (ql355tp_D1.serialPortWrapper._serialPort1.IsOpen == true)
            {
                this.label_V1.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                this.label_V2.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                this.label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);

                this.label_I1.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                this.label_I2.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                this.label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);


                // The presets must be in DefaultValues before SetDefaultValues sends them, and the
                // outputs are switched off before any new value reaches them.
                this.PSU_DefineDefaultValues();
                this.PSU_All_Off();
                this.ql355tp_D1.SetDefaultValues();
            }
            // Changed even when the port did not open, so the next click of the toggle takes the
            // close path.
            Port_Open.Content = "Close Com Port";
        }

        /// <summary>
        /// Switches the PSU off, waits until every queued command has been sent, then closes the
        /// port. The order keeps the off commands from being lost when the port closes.
        /// </summary>
        private void PSU_Close_ComPort_D1()
        {
            if (ql355tp_D1 != null)
            {
                // Init All makes the PSU object without a port, so there may be nothing to close.
                if (this.ql355tp_D1.serialPortWrapper != null && this.ql355tp_D1.serialPortWrapper._serialPort1.IsOpen == true)
                {
                    this.PSU_All_Off();
                    // checkCmdStack is called repeatedly until GetCommandstacksize reports zero,
                    // so the off commands queued just above go out before CloseComport.
                    while (ql355tp_D1.GetCommandstacksize() > 0)
                    {
                        ql355tp_D1.checkCmdStack();

                    }
                    this.ql355tp_D1.CloseComport();
                    label_V1.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    label_V2.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);

                    label_I1.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    label_I2.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                    label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
                }
                // Reset whenever the PSU object exists, even when no port was open, so the toggle
                // returns to its open state.
                Port_Open.Content = "Open Com Port";
            }

        }


        /// <summary>
        /// Creates the link object if needed and opens it on strPort; the caller seeds its status
        /// and starts polling.
        /// </summary>
        private void Com0Com_Open_ComPort(string strPort)
        {
            if (Valsavel == null)    //check if com and psu exist
            {
                this.ValsavelIF_Init();
            }
            this.Valsavel.SetComport(strPort);

            Btn_OpenCom0Comport.Content = "Close Com Port";
        }


        /// <summary>
        /// Closes the link port if open; the object and its status values are kept for the next
        /// open.
        /// </summary>
        private void Com0Com_Close_ComPort()
        {
            if (Valsavel != null)
            {
                // Assumes SetComport has created the wrapper; a link object that never went
                // through Com0Com_Open_ComPort would have no wrapper here.
                if (this.Valsavel.ValsavelserialPortWrapper._serialPort1.IsOpen == true)
                {
                    this.Valsavel.CloseComport();

                }
                Btn_OpenCom0Comport.Content = "Open Com Port";
            }

        }

        /// <summary>
        /// The button caption is the open/closed state, so the caption literals must match those
        /// written by PSU_Open_ComPort_D1 and PSU_Close_ComPort_D1.
        /// </summary>
        private void PSU_Toggle_ComPort()
        {
            if ((string)Port_Open.Content == "Open Com Port")
            {
                this.PSU_Open_ComPort_D1((string)this.cb_AvailableComports.SelectedItem);
            }
            else
            {
                this.PSU_Close_ComPort_D1();
            }
        }

        /// <summary>
        /// Opens or closes the link depending on its button caption. Opening seeds the remote
        /// settings from the local values before polling starts; closing stops polling before the
        /// port goes away.
        /// </summary>
        private void Com0Com_Toggle_ComPort()
        {
            if ((string)Btn_OpenCom0Comport.Content == "Open Com Port")
            {
                this.Com0Com_Open_ComPort((string)this.cb_comportscom0com.SelectedItem);

                // Seeding with the values in force now keeps the first poll from treating the
                // remote side as a new request and starting a ramp.
                this.Valsavel.status.d_Setting_Screen = SETTING_SCREEN.ActualVal;
                this.Valsavel.status.d_Setting_MCP = SETTING_MCP.ActualVal;

                this.l_com0com_settingScreen.Content = "SCREEN: " + this.Valsavel.status.d_Setting_Screen.ToString() + " V";
                this.l_com0com_settingMCP.Content = "MCP:    " + this.Valsavel.status.d_Setting_MCP.ToString() + " V";

                // Started only after seeding; ValsavelCheck_Timer_Tick dereferences Valsavel
                // without a null check.
                ValsavelCheck_Timer.Start();
            }
            else
            {
                // Stopped before closing so no tick reads the link during or after the close.
                ValsavelCheck_Timer.Stop();
                this.Com0Com_Close_ComPort();



                this.l_com0com_settingScreen.Content = "SCREEN: Not synced";
                this.l_com0com_settingMCP.Content = "MCP:    Not synced";

            }

        }


        private void Port_Open_Click(object sender, RoutedEventArgs e)
        {
            this.PSU_Toggle_ComPort();

        }

        //btn_Send_Data
        private void btn_Send_Data_Click(object sender, RoutedEventArgs e)
        {

            // Writes the text straight to the port with the PSU line terminator, bypassing the
            // command queue that tb_SerialtoSend_Validate uses.
            if (ql355tp_D1 != null && ql355tp_D1.serialPortWrapper != null)
            {
                string Stxmit = this.tb_SerialtoSend.Text + QL355TP.QL355TP_EOL;
                ql355tp_D1.serialPortWrapper.SerialPortWrite(Stxmit);
            }
            else
            {
                Writelogger(logtype.Error, "Serialport not initialzed");
            }




        }
            
        /// <summary>
        /// Refills both port combos from the ports the OS reports; only the PSU combo gets a
        /// default selection.
        /// </summary>
        private void GetComportNames()
        {
            Writelogger(logtype.Info, "Getting Comport Names ... ");
            this.cb_AvailableComports.Items.Clear();
            this.cb_comportscom0com.Items.Clear();
            string[] PName = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string port in PName)
            {

                this.cb_AvailableComports.Items.Add(port);
                this.cb_comportscom0com.Items.Add(port);
                Writelogger(logtype.Info, "Found Com Port: " + port);
            }
            // cb_comportscom0com keeps no selection, so the link is opened with whatever the user
            // picks there.
            this.cb_AvailableComports.SelectedIndex = 0;



        }

        /// <summary>
        /// Static, like the other timers, so every instance would share it. Window_Initialized
        /// creates it with a ten-second interval.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer LogTimer;

        /// <summary>
        /// Switched by Start_LogFile and Stop_LogFile; LogTimer_Tick writes only while it is true.
        /// </summary>
        private bool LogFileActive_D1 = false;
        /// <summary>
        /// Lines written to the current log; it restarts at 0 with each new or closed log.
        /// </summary>
        private int LogFile1Lines = 0;


        //Timer
        private void LogTimer_Tick(object sender, EventArgs e)
        {

            // Each tick writes one record: timestamp, status of PSU outputs 0 and 1, board status
            // with the converted housekeeping, then a line end. A part whose device is missing is
            // left out and the absence is logged.
            if (this.LogFileActive_D1 == true)
            {
                LogFile_D1.WriteDateTime();

                if (ql355tp_D1 != null)
                {
                    // Only outputs V1 and V2 are recorded; the AUX status is not written.
                    LogFile_D1.AppendQL355_Status(ql355tp_D1.status[0]);
                    LogFile_D1.AppendQL355_Status(ql355tp_D1.status[1]);
                }
                else
                {
                    Writelogger(logtype.Error, "Logfile Device 1: QL355TP PSU: not opened!");
                }
                // Checks only the analog subsystem; dt9812_D1 itself is taken to exist.
                if (dt9812_D1.ainSS != null)
                {
                    LogFile_D1.AppendDT9812_Status(dt9812_D1.status, HVU_HK);
                }
                else
                {
                    Writelogger(logtype.Info, "LogFile Device 1: Timer: No Analog USB Interface!");
                }

                LogFile_D1.Writeln();
                // Shows the count before the increment, so after the first record the label reads
                // "Active: 0 Lines".
                label_LogFile_D1.Content = "Active: " + LogFile1Lines.ToString() + " Lines";
                LogFile1Lines++;
            }
            else
            {
                Writelogger(logtype.Trace, "LogFile Timer - No Logfile active!");
            }

            // Makes WPF re-query CanExecute of its commands, since their state can change with the
            // values updated on this tick.
            CommandManager.InvalidateRequerySuggested();
        }



        /// <summary>
        /// All created in Window_Initialized. Every handler that starts or stops them assumes that
        /// has already happened.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer USB_HkTimer;
        private static System.Windows.Threading.DispatcherTimer PSU_HkTimer;
        private static System.Windows.Threading.DispatcherTimer SetScreen_Voltage_Timer;
        private static System.Windows.Threading.DispatcherTimer SetMCP_Voltage_Timer;
        private static System.Windows.Threading.DispatcherTimer ValsavelCheck_Timer;

        /// <summary>
        /// Selects which PSU housekeeping request is sent on the next tick: 0 sends GetHK1, 1 sends
        /// GetHK2, so each request repeats every two seconds.
        /// </summary>
        private int HkItem_D1 = 0;

        /// <summary>
        /// Runs every PSU housekeeping tick. It shows queue sizes and readings, enforces the trip
        /// and overcurrent shutdowns, and then queues the next readback request. The readings shown
        /// come from the last answers the PSU object received, not from the request sent on this
        /// tick.
        /// </summary>
        private void PSU_Device1_HK()
        {
            if (ql355tp_D1 != null)
            {
                int cmdstacksize = ql355tp_D1.GetCommandstacksize();
                label_outstack.Content = "Out Queue:" + cmdstacksize.ToString();

                int inputstacksize = ql355tp_D1.GetReceiveStacksize();
                label_instack.Content = "In Queue:" + inputstacksize.ToString();

                // The PSU object reports a trip; everything is switched off and the flag is
                // cleared so the shutdown happens once per trip.
                if (ql355tp_D1.Tripped == true)
                {
                    PSU_All_Off();
                    ql355tp_D1.Tripped = false;
                    Writelogger(logtype.Fatal, String.Format("PSU Tripping State Detected 0x{0:x4} - Switch- All off", ql355tp_D1.TripFlags));
                }

                label_V1.Content = ql355tp_D1.status[0].Output_Voltage;
                label_V2.Content = ql355tp_D1.status[1].Output_Voltage;
                label_VAux.Content = ql355tp_D1.status[2].Output_Voltage;

                label_I1.Content = ql355tp_D1.status[0].Output_Current;
                label_I2.Content = ql355tp_D1.status[1].Output_Current;
                label_IAux.Content = ql355tp_D1.status[2].Output_Current;



                // Remove(5) keeps the first five characters, so "0.123A" becomes "0.123" and,
                // above the 0.05 A default threshold, switches the PSU and the HVU off. A status
                // string shorter than five characters makes Remove throw.
                if (Convert.ToDouble(ql355tp_D1.status[1].Output_Current.Remove(5)) > VAL_OC_V1)
                {
                    // PSU outputs go off before the HVU digital lines; the MessageBox that follows
                    // blocks until it is dismissed.
                    PSU_All_Off();
                    Set_HVU_OFF();

                    MessageBox.Show("Overcurrent on V1!" + ql355tp_D1.status[1].Output_Current, "Error");
                    Writelogger(logtype.Fatal, "Overcurrent on V1!" + ql355tp_D1.status[1].Output_Current);
                }

                // Checked separately from V1, so when both currents are over their thresholds both
                // shutdowns and both messages happen.
                if (Convert.ToDouble(ql355tp_D1.status[0].Output_Current.Remove(5)) > VAL_OC_V0)
                {

                    PSU_All_Off();
                    Set_HVU_OFF();
                    MessageBox.Show("Overcurrent on V0!" + ql355tp_D1.status[0].Output_Current, "Error");
                    Writelogger(logtype.Fatal, "Overcurrent on V0!" + ql355tp_D1.status[0].Output_Current);
                }

                // Shows the last raw answer text held by the PSU object.
                this.text_ReceivedSerialData.Text = ql355tp_D1.ReceivedString;


                // Requests are queued only while the port is open; with no wrapper nothing is
                // requested and nothing is logged.
                if (ql355tp_D1.serialPortWrapper != null)
                {
                    if (ql355tp_D1.serialPortWrapper._serialPort1.IsOpen == true)
                    {
                        switch (HkItem_D1)
                        {
                            case 0:
                                ql355tp_D1.GetHK1();
                                break;
                            case 1:
                                ql355tp_D1.GetHK2();
                                break;

                            default: break;
                        }
                        HkItem_D1++;
                        // Wraps after 1, so HkItem_D1 alternates 0, 1, 0, ...
                        if (HkItem_D1 > 1)
                        {
                            HkItem_D1 = 0;
                        }
                    }
                    else
                    {
                        Writelogger(logtype.Error, "HK Enabled - but Power Supply is not initialized !");
                    }
                }
            }
        }


        /// <summary>
        /// Turns a raw input voltage into a unit value: the EGSE pair first turns the raw reading
        /// into the unit's signal, then the unit pair is inverted. It is the algebraic inverse of
        /// the formula in WriteAnalogValConvertNew when both use the same four constants.
        /// </summary>
        private double HK_CONVERT(double value, double model_factor, double model_offset, double EGSE_factor, double EGSE_offset)
        {
            try
            {
                // Example: value 2.5, EGSE factor 2, EGSE offset -4, unit offset -3 and unit
                // factor 0.5 give (5 - 4 + 3) / 0.5 = 8. A unit factor of 0 yields Infinity or
                // NaN, because double division does not throw.
                return (value * EGSE_factor + EGSE_offset - model_offset) / model_factor;
            }
            catch (OlException olEx)
            {

                Writelogger(logtype.Error, olEx.Message);
                return -5;
            }

        }

        /// <summary>
        /// Runs every USB housekeeping tick. It converts analog inputs 0..4 into HVU_HK, smooths
        /// the two temperatures, updates the labels and the chart, and copies the raw voltages into
        /// the grid.
        /// </summary>
        private void USB_Device1_HK()
        {

            if (dt9812_D1 != null)
            {
                this.txtBuffersCompleted.Text = dt9812_D1.BuffersCompleted.ToString();


                // Input channels: 0 is SCREEN, 1 is MCP, 2 and 3 are the temperatures, 4 is the
                // MCP current.
                this.HVU_HK.VSCREEN = HK_CONVERT(dt9812_D1.status.An_IN[0], CST_HK_SCREEN_F, CST_HK_SCREEN_O, EGSE_CST_HK_SCREEN_F, EGSE_CST_HK_SCREEN_O);

                HVU_HK.VMCP = HK_CONVERT(dt9812_D1.status.An_IN[1], CST_HK_MCP_F, CST_HK_MCP_O, EGSE_CST_HK_MCP_F, EGSE_CST_HK_MCP_O);

                double msum = 0;

                // Overwrites the oldest slot of the ring; the eight slots are then averaged whole.
                this.TEMP1arr[this.hksmooth] = dt9812_D1.status.An_IN[2];
                for (int ii = 0; ii < 8; ii++)
                {
                    msum += this.TEMP1arr[ii];
                }

                // Example: slots holding 1.0, 1.0 and six zeros average to 0.25.
                msum = msum / 8.0;

                HVU_HK.TEMP1 = HK_CONVERT(msum, CST_HK_TEMP1_F, CST_HK_TEMP1_O, EGSE_CST_TEMP1_F, EGSE_CST_TEMP1_O);


                msum = 0;

                this.TEMP2arr[this.hksmooth] = dt9812_D1.status.An_IN[3];
                for (int ii = 0; ii < 8; ii++)
                {
                    msum += this.TEMP2arr[ii];

                }

                msum = msum / 8.0;
                HVU_HK.TEMP2 = HK_CONVERT(msum, CST_HK_TEMP2_F, CST_HK_TEMP2_O, EGSE_CST_TEMP2_F, EGSE_CST_TEMP2_O);



                // Advanced only after both rings are written, so TEMP1arr and TEMP2arr stay in
                // step on the same index.
                this.hksmooth++;
                if (this.hksmooth == 8) this.hksmooth = 0;



                HVU_HK.IMCP = HK_CONVERT(dt9812_D1.status.An_IN[4], CST_HK_IMCP_F, CST_HK_IMCP_O, EGSE_CST_HK_IMCP_F, EGSE_CST_HK_IMCP_O);

                string str;
                // With the HVU off the labels show "off", but the values are still computed,
                // logged and charted.
                if (this.STATUS_HVU_ON == true)
                {
                    str = String.Format("MCP : {0:0.000} V", HVU_HK.VMCP);
                }
                else str = "MCP: off";
                Label_VMCP.Content = str;



                if (this.STATUS_HVU_ON == true)
                {
                    str = String.Format("Screen : {0:0.000} V", HVU_HK.VSCREEN);
                }
                else str = "SCREEN: off";
                Label_VSCREEN.Content = str;

                try
                {
                    // Time goes in as an OLE Automation date so the chart's X axis is numeric.
                    myViewModel.Collection.Add(new Datapoint(DateTime.Now.ToOADate(), HVU_HK.VSCREEN));
                }
                catch (OlException olEx)
                {

                    Writelogger(logtype.Error, olEx.Message);
                }



                if (this.STATUS_HVU_ON == true)
                {
                    str = String.Format("IMCP : {0:0.000} µA", HVU_HK.IMCP);
                }
                else str = "I MCP: off";
                Label_IMCP.Content = str;


                // The temperatures are shown whether or not the HVU is on.
                str = String.Format("Temp1 : {0:0.0} °C", this.HVU_HK.TEMP1);
                Label_TEMP1.Content = str;

                str = String.Format("Temp2 : {0:0.0} °C", this.HVU_HK.TEMP2);
                Label_TEMP2.Content = str;


                // One grid row per supported channel; the grid has eight rows, built in
                // Window_Initialized.
                if (dt9812_D1.ainSS != null)  //put raw input on analog input tab
                {
                    for (int index = 0; index < dt9812_D1.ainSS.SupportedChannels.Count; index++)
                    {
                        this.dt.Rows[index][1] = String.Format("{0:0.000}", dt9812_D1.status.An_IN[index]);

                    }

                }

            }
            else
            {
                Writelogger(logtype.Error, "USB device is not present !");
            }

        }


        /// <summary>
        /// Runs every second while the link is open. It shows the remote side's requested settings
        /// and starts a ramp without a dialog for each channel whose request differs from the local
        /// goal.
        /// </summary>
        private void ValsavelCheck_Timer_Tick(object sender, EventArgs e)
        {
            this.l_com0com_settingScreen.Content = "SCREEN:"+ this.Valsavel.status.s_Setting_Screen;
            this.l_com0com_settingMCP.Content =  "MCP:" + this.Valsavel.status.s_Setting_MCP;


            // Compared as float, the precision the goal is parsed with from the box, so a value
            // that float can't hold exactly still counts as in sync once it is the goal.
            if ((float)this.Valsavel.status.d_Setting_Screen != (float)this.SETTING_SCREEN.GoalVal)
            {
                // The box is set first because SetVoltageScreenDlg takes its goal from the box
                // text.
                this.tb_SET_SCREEN.Text = this.Valsavel.status.d_Setting_Screen.ToString();
                SetVoltageScreenDlg(this, true);
            }

            if ((float)this.Valsavel.status.d_Setting_MCP != (float)this.SETTING_MCP.GoalVal)
            {
                // Same as SCREEN: the box receives the requested value, and the dialog method
                // ramps to it without showing a dialog.
                this.tb_SET_MCP.Text = this.Valsavel.status.d_Setting_MCP.ToString();
                SetVoltageMCPDlg(this, true);
            }
        }

        /// <summary>
        /// Reads USB housekeeping, then lets WPF re-query command state.
        /// </summary>
        private void USB_HKTimer_Tick(object sender, EventArgs e)
        {
            USB_Device1_HK();
            CommandManager.InvalidateRequerySuggested();

        }

        /// <summary>
        /// Reads PSU housekeeping, then lets WPF re-query command state.
        /// </summary>
        private void PSU_HKTimer_Tick(object sender, EventArgs e)
        {
            PSU_Device1_HK();
            CommandManager.InvalidateRequerySuggested();

        }

        /// <summary>
        /// Enter queues the typed PSU command.
        /// </summary>
        private void tb_SerialtoSend_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Return)
            {
                this.tb_SerialtoSend_Validate(this);
            }
        }


        /// <summary>
        /// Queues the typed text plus the PSU line terminator on the PSU command stack, so it is
        /// sent in order with the other commands.
        /// </summary>
        private void tb_SerialtoSend_Validate(object sender)
        {
            if (ql355tp_D1 == null)
            {
                Writelogger(logtype.Error, "Serialport not initialzed");
                return;
            }
            try
            {
                ql355tp_D1.AddToCommandStack(this.tb_SerialtoSend.Text + QL355TP.QL355TP_EOL, "", false);
                this.tb_SerialtoSend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, ol.Message);
            }
        }
        /// <summary>
        /// Starts or stops the housekeeping timers together and shows their state on the label and
        /// the button; the PSU timer is included only when b_USE_PSU is true.
        /// </summary>
        private void StartHk(bool start)
        {
            if (start == true)
            {
                MainWindow.USB_HkTimer.Start();
                if (b_USE_PSU == true)
                {
                    MainWindow.PSU_HkTimer.Start();
                }
                this.label_HKTimer.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_HKTimer.Content = "HK Active";
                this.btn_StartHK.Content = "Stop Hk";
            }
            else
            {
                MainWindow.USB_HkTimer.Stop();
                if (b_USE_PSU == true)
                {
                    MainWindow.PSU_HkTimer.Stop();
                }
                this.label_HKTimer.Background = new SolidColorBrush(System.Windows.Media.Colors.Gray);
                this.label_HKTimer.Content = "HK off";
                this.btn_StartHK.Content = "Start Hk";
            }

        }

        /// <summary>
        /// Holds the filename chosen in the last save dialog; Start_LogFile reads it back after the
        /// dialog closes.
        /// </summary>
        Helpers.FileDialogs _FileDialogs = new Helpers.FileDialogs();

        /// <summary>
        /// Starts a new log, named after the current time to the minute plus "_HVU_HK_Logfile.log",
        /// either where the save dialog puts it or in the working directory. Any open log is closed
        /// first.
        /// </summary>
        private string Start_LogFile(bool b_opendlg)
        {
            if (LogFile_D1 == null)
            {
                LogFile_D1 = new LogFiles.LogFile();
            }

            // Closed even when the dialog below is then cancelled, which leaves no log running.
            if (LogFile_D1.open == true)
            {
                Stop_LogFile();
            }

            DateTime date = DateTime.Now;

            string filename = date.ToString("yyyy_MM_dd-HH_mm") + "_HVU_HK_Logfile";
            string extension = ".log";
            if (b_opendlg == true)
            {
                string myfilter = "Log Files (.log)|*.log";
                // On cancel, no new log starts and the method falls through to return "".
                if (_FileDialogs.FileSaveDialog(filename, extension, myfilter) == true)
                {
                    LogFile_D1.SoftwareVersion = S_Version;
                    LogFile_D1.StartNewLogFile(_FileDialogs.filename, S_Version);
                    LogFileActive_D1 = true;
                    // The ten-second LogTimer does the writing; starting it again while it runs
                    // has no further effect.
                    LogTimer.Start();
                    this.Start_Logfile_1_Menuitem.Header = "Stop Log File";
                    this.label_LogFilename_D1.Content = _FileDialogs.filename;
                    this.label_LogFile_D1.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                    this.label_LogFile_D1.Content = "Active";
                    LogFile1Lines = 0;
                    return _FileDialogs.filename;
                }
            }
            else
            {
                // No dialog: the file goes in the working directory under the timestamp name.
                mainpath = System.IO.Directory.GetCurrentDirectory();
                string path = System.IO.Path.Combine(mainpath, filename + extension);

                LogFile_D1.SoftwareVersion = S_Version;
                LogFile_D1.StartNewLogFile(path, S_Version);
                LogFileActive_D1 = true;
                LogTimer.Start();
                this.Start_Logfile_1_Menuitem.Header = "Stop Log File";
                this.label_LogFilename_D1.Content = path;
                this.label_LogFile_D1.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_LogFile_D1.Content = "Active";
                LogFile1Lines = 0;
                return _FileDialogs.filename;
            }


            // Reached only when the dialog was cancelled.
            return "";



        }
        /// <summary>
        /// Closes the log and clears the flag. LogTimer keeps running, and each tick only writes a
        /// trace message until a new log starts.
        /// </summary>
        private string Stop_LogFile()
        {
            LogFile_D1.CloseLogFile();
            LogFileActive_D1 = false;
            this.Start_Logfile_1_Menuitem.Header = "Start Log File";
            this.label_LogFilename_D1.Content = "Closed";
            this.label_LogFile_D1.Background = new SolidColorBrush(System.Windows.Media.Colors.Gray);
            this.label_LogFile_D1.Content = "Closed";
            LogFile1Lines = 0;
            return "";
        }


        /// <summary>
        /// Rescans the USB boards.
        /// </summary>
        private void USB_Check_Devices_Click(object sender, RoutedEventArgs e)
        {
            this.GetDT9812USBDeviceNames();
        }

        /// <summary>
        /// Runs the full USB board setup again.
        /// </summary>
        private void Btn_Init_Click_1(object sender, RoutedEventArgs e)
        {
            this.InitUSBboard();
        }

        /// <summary>
        /// Writes the NLog sample messages.
        /// </summary>
        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            WriteTestLog();
        }

        #region USB9812Setup

        /// <summary>
        /// Re-initialises analog input in single-value mode and reads channels 0..2 once into the
        /// raw boxes as a test. Any exception is logged and returns false.
        /// </summary>
        private bool Test_AnalogSubsystem_SingleValue()
        {
            try
            {
                // Fills the gain combo first, so the combo has a selected item for the next line
                // to read.
                Get_USB9812_AnalogInputGain();
                Double gain = Convert.ToDouble(this.gainComboBox.SelectedItem.ToString());
                // int parse of the channel box; non-numeric text throws and is caught below.
                int tchan = Convert.ToInt32(this.tb_AnInput.Text);

                if (dt9812_D1.InitAnalogInSubSystem(DataFlow.SingleValue) == true)
                {
                    this.label_AnalogSubsystem_State.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                    this.label_AnalogSubsystem_State.Content = "Initialized";

					
                    // If the board cannot reach the default frequency, the boxes are lowered to
                    // its maximum, and the samples-per-buffer box gets the same number rounded up.
                    if (dt9812_D1.ainSS.Clock.MaxFrequency < dt9812_D1.AIn_Default_Frequency)
                    {
                        clockFreqTextBox.Text = dt9812_D1.ainSS.Clock.MaxFrequency.ToString();
                        txtSamplesPerBuffer.Text = Math.Ceiling(dt9812_D1.ainSS.Clock.MaxFrequency).ToString();
                    }

                    // Channels read individually at the selected gain; the result is shown with
                    // two decimals.
                    double volts = dt9812_D1.ainSS.GetSingleValueAsVolts(0, gain);//channel:0-7
                    rawValueTextBox0.Text = volts.ToString("0.00");
                    volts = dt9812_D1.ainSS.GetSingleValueAsVolts(1, gain);
                    rawValueTextBox1.Text = volts.ToString("0.00");
                    volts = dt9812_D1.ainSS.GetSingleValueAsVolts(2, gain);
                    rawValueTextBox2.Text = volts.ToString("0.00");

                    Writelogger(logtype.Info, "Analog Subsystem Single Value - Tested!");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Writelogger(logtype.Error, "Analog Subsystem Initializing: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Stops any running acquisition and restarts analog input in continuous mode at the clock
        /// in clockFreqTextBox. Returns false when no device is set, the stop fails, or continuous
        /// setup fails.
        /// </summary>
        private bool ApplyAnalogSettings()
        {
            if (dt9812_D1.device == null)
            {
                Writelogger(logtype.Error, "No Device Selected.Error");
                return false;
            }

            // Abort is asked for once; if the state still reads Running afterwards the method
            // gives up rather than reconfigure a running subsystem.
            if (dt9812_D1.ainSS.State == SubsystemState.Running)
            {
                dt9812_D1.ainSS.Abort();

                if (dt9812_D1.ainSS.State == SubsystemState.Running)
                {
                    Writelogger(logtype.Error, "Can't stop Analog Subsystem.Error");
                    return false;
                }
            }

            try
            {
                // Acquisition is not started here; Start_Analog_Readout does that, so the button
                // is reset to offer starting.
                this.btn_Start_Analog_Readout.Content = "Start";
                // A clock text that does not parse throws FormatException, caught by the general
                // handler below.
                float clockFreqValue = float.Parse(clockFreqTextBox.Text);

                this.dt9812_D1.clockfreq = clockFreqValue;
                // The checkbox decides whether AnIN_Continuous sets up repeating buffers.
                this.dt9812_D1.ContinuousReadout = this.cb_ContinuousReadout.IsChecked.Value;
                if (this.dt9812_D1.AnIN_Continuous() == false)
                {
                    return false;
                }
                this.txtBuffersCompleted.Text = dt9812_D1.BuffersCompleted.ToString();


                // The box is overwritten with the frequency read back from the subsystem clock,
                // not the value that was typed.
                this.clockFreqTextBox.Text = dt9812_D1.ainSS.Clock.Frequency.ToString("0.00");

                return true;
            }
            catch (OlException olEx)
            {
                Writelogger(logtype.Error, olEx.Message);
                return false;
            }
            catch (Exception EX)
            {
                Writelogger(logtype.Error, "ApplyAnalogSettings " + EX.Message);
                return false;
            }
        }

        //Analog In subsystem
        private void Get_USB9812_AnalogInputGain()
        {
            // Refills gainComboBox with the gains the analog input reports and selects the first,
            // so a gain is always chosen before a read.
            if (dt9812_D1.ainSS != null)
            {
                Double[] gainArray = dt9812_D1.ainSS.SupportedGains;

                if (this.gainComboBox.Items.Count != 0)
                {
                    this.gainComboBox.Items.Clear();
                }

                for (int ii = 0; ii < gainArray.Length; ii++)
                {
                    this.gainComboBox.Items.Add(gainArray[ii]);
                }

                this.gainComboBox.SelectedIndex = 0;
                Writelogger(logtype.Info, "Received available Input Gains from Analolg Subsystem");
            }
            else
            {
                Writelogger(logtype.Error, "Analog Subsystem is not set up !");
            }
        }


        /// <summary>
        /// Selects analog input element 0 and stores the clock rate from the box; it does not start
        /// acquisition. Returns false on any exception.
        /// </summary>
        private bool Set_USB_Continuous_Analog_IN()
        {

            try
            {
                dt9812_D1.SetAnalogInSubsystem(0);

                float clockFreqValue = float.Parse(clockFreqTextBox.Text);
                dt9812_D1.clockfreq = clockFreqValue;
                return true;
            }
            catch (Exception ex)
            {
                Writelogger(logtype.Error, "Error Setting Analog Subsystem to continuous mode." + ex.Message);
                return false;

            }

        }

        private void btn_Apply_Analog_Settings_Click(object sender, RoutedEventArgs e)
        {
            ApplyAnalogSettings();
        }

        private void btn_InitAnalogSubsystem_Click(object sender, RoutedEventArgs e)
        {
            this.Test_AnalogSubsystem_SingleValue();
        }


        /// <summary>
        /// Starts acquisition on the board and flips the button to "Stop" only on success.
        /// </summary>
        private bool Start_Analog_Readout()
        {
            if (dt9812_D1.Start_Analog_Readout() == true)
            {
                btn_Start_Analog_Readout.Content = "Stop";
                txtBuffersCompleted.Text = dt9812_D1.BuffersCompleted.ToString();

                return true;
            }

            return false;

        }

        /// <summary>
        /// Stops acquisition if a board object exists, and resets the button only when the stop
        /// succeeded.
        /// </summary>
        private void Stop_Analog_Readout()
        {
            if (dt9812_D1 != null)
            {
                if (dt9812_D1.Stop_Analog_Readout() == true)
                {
                    btn_Start_Analog_Readout.Content = "Start";
                }
            }

        }

        /// <summary>
        /// Stops the counter if a board object exists.
        /// </summary>
        private void Stop_TimerCounter()
        {
            if (dt9812_D1 != null)
            {
                dt9812_D1.Stop_Timer_Counter();
            }




        }

        /// <summary>
        /// The button caption is the readout state; the captions must match the ones
        /// Start_Analog_Readout and Stop_Analog_Readout write.
        /// </summary>
        private void Start_Analog_Readout_Click(object sender, RoutedEventArgs e)
        {
            if ((string)this.btn_Start_Analog_Readout.Content == "Start")
            {
                this.Start_Analog_Readout();
            }
            else
            {
                Stop_Analog_Readout();

            }
        }

        /// <summary>
        /// Returns the PSU front panel to local control through the PSU object.
        /// </summary>
        private void btn_Set_Local_Click(object sender, RoutedEventArgs e)
        {
            if (ql355tp_D1 != null)
            {
                ql355tp_D1.Set_Local();
            }
            else
            {
                Writelogger(logtype.Error, "PSU: Set to Local mode- device not initialized");
            }
        }


        /// <summary>
        /// Switches only output UNIT3 (AUX) on; the button caption becomes its toggle state.
        /// </summary>
        private void Aux_On()
        {
            if (ql355tp_D1 != null)
            {

                ql355tp_D1.Set_Output_ONOFF(QL355TP.UNIT3, QL355TP.ON);
                this.btn_AuxOn.Content = "Aux Off";
                this.label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                Writelogger(logtype.Info, "PSU Aux was set to ON");

            }
            else
            {
                Writelogger(logtype.Error, "PSU: Switch All On - device not initialized");
            }

        }

        /// <summary>
        /// Switches only output UNIT3 (AUX) off.
        /// </summary>
        private void Aux_Off()
        {
            if (ql355tp_D1 != null)
            {

                ql355tp_D1.Set_Output_ONOFF(QL355TP.UNIT3, QL355TP.OFF);
                this.btn_AuxOn.Content = "Aux On";
                this.label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                this.label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke);
                Writelogger(logtype.Info, "PSU Aux was set to OFF");
            }
            else
            {
                Writelogger(logtype.Error, "PSU: Switch All On - device not initialized");
            }
        }


        /// <summary>
        /// Switches all PSU outputs on in a fixed order. It sends the setpoints, zeroes LSE on
        /// UNIT1 and UNIT2, turns the outputs on, raises the software overcurrent thresholds while
        /// they settle, waits, then restores thresholds, limits and LSE.
        /// </summary>
        private void PSU_All_On()
        {
            // Stop imput voltage and current checking - go up on current
            double tmpvop_oc = VAL_OC_V0;
            double tmpvhv_oc = VAL_OC_V1;

            if (ql355tp_D1 != null)
            {
                // Setpoints are sent before the outputs go on, so each output comes up at the
                // value in its box, provided the value is within range.
                this.tb_SET_VHV_Validate(this);
                this.tb_SET_VOP_Validate(this);

                ql355tp_D1.Set_LSE(QL355TP.UNIT1, 0);
                ql355tp_D1.Set_LSE(QL355TP.UNIT2, 0);
                ql355tp_D1.Set_OutputAll_ONOFF(QL355TP.ON);

                //Temporarly disable OC on lse till all OV2 is up again
                VAL_OC_V0 = 2;
                VAL_OC_V1 = 2;

                btn_AllOn.Content = "All Off";
                this.label_V1.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_V2.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);

                this.label_I1.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_I2.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
                this.label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);

                this.btn_AuxOn.Content = "Aux Off";
                Writelogger(logtype.Info, "PSU was set to ALL_ON");


                // Wait Demodelay  and after that enable OC for more than max Voltage - make sure all other voltages are on
                System.Threading.Thread.Sleep(2000);
                // Runs after a two-second Thread.Sleep on the UI thread; no DispatcherTimer tick,
                // input or repaint is handled during that wait.
                VAL_OC_V0 = tmpvop_oc;
                VAL_OC_V1 = tmpvhv_oc;
                // Current limits and protection for V1 and V2 are sent again from the presets.
                ql355tp_D1.SetCurrent_Limit(QL355TP.UNIT1, PSUDefaultValues[0].Current_Limit);
                ql355tp_D1.SetCurrent_Limit(QL355TP.UNIT2, PSUDefaultValues[1].Current_Limit);
                ql355tp_D1.SetOverCurrent_Protection(QL355TP.UNIT1, PSUDefaultValues[0].OverCurrent_Protection);
                ql355tp_D1.SetOverCurrent_Protection(QL355TP.UNIT2, PSUDefaultValues[1].OverCurrent_Protection);


                // Let OV2 and OV0 up again
                ql355tp_D1.Set_LSE(QL355TP.UNIT1, 255);
                ql355tp_D1.Set_LSE(QL355TP.UNIT2, 255);
                // Trip checking is switched on only after the limits and LSE values have been
                // queued.
                ql355tp_D1.checkTrip = true;
            }
            else
            {
                Writelogger(logtype.Error, "PSU: Switch All On - device not initialized");
            }

        }

        /// <summary>
        /// Switches every output off, resets the trip setting, sets mode "1", and shows the off
        /// state on the labels and buttons.
        /// </summary>
        private void PSU_All_Off()
        {
            if (ql355tp_D1 != null)
            {
                ql355tp_D1.Set_OutputAll_ONOFF(QL355TP.OFF);
                btn_AllOn.Content = "All On";
                ql355tp_D1.Reset_Trip_Setting();
                ql355tp_D1.SET_MODE("1");

                this.label_V1.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);
                this.label_V2.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);
                this.label_VAux.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);

                this.label_I1.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);
                this.label_I2.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);
                this.label_IAux.Background = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);

                this.btn_AuxOn.Content = "Aux On";
                Writelogger(logtype.Info, "PSU was set to ALL_OFF");
            }
            else
            {
                Writelogger(logtype.Error, "PSU: Switch All Off - device not initialized");
            }

        }

        /// <summary>
        /// Toggles all PSU outputs according to the button caption.
        /// </summary>
        private void btn_AllOn_Click(object sender, RoutedEventArgs e)
        {
            if ((string)btn_AllOn.Content == "All On")
            {
                this.PSU_All_On();
            }
            else
            {
                this.PSU_All_Off();
            }
        }

        #endregion  //USB9812Setup

        /// <summary>
        /// Shuts down when the window closes: PSU outputs off and port closed, timers stopped,
        /// acquisition stopped.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {



            if (b_USE_PSU == true)
            {
                // The port is closed first, which switches outputs off and drains the queue;
                // PSU_HkTimer is stopped only after that.
                this.PSU_Close_ComPort_D1();
                MainWindow.PSU_HkTimer.Stop();
            }


            MainWindow.USB_HkTimer.Stop();
            MainWindow.LogTimer.Stop();
            MainWindow.ValsavelCheck_Timer.Stop();
            this.Stop_Analog_Readout();

        }

        /// <summary>
        /// Startup sequence. It reads the config and built-in presets, fills controls, asks whether
        /// to load the selected unit configuration, creates all timers and the raw-input grid, and
        /// finally starts a log in the working directory. Later steps depend on earlier ones having
        /// filled controls or created objects.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            // Must come before Load_Configuration_Click, which reads the unit and EGSE combos this
            // fills.
            this.ReadConfiguration();
            // Gives the presets values even when the user declines to load a configuration.
            this.PSUdefaultvalues();
            this.GetComportNames();



            // SCREEN starts at 10 V and MCP at 0 V, so the order SCREEN above MCP holds from the
            // start; the ramp steps are 500 V and 50 V.
            this.SETTING_SCREEN.ActualVal = 10;
            this.SETTING_SCREEN.GoalVal = 10;
            this.SETTING_SCREEN.Ramp = 500;
            this.SETTING_SCREEN.Waittofinish = true;

            this.SETTING_MCP.ActualVal = 0;
            this.SETTING_MCP.GoalVal = 0;    
            this.SETTING_MCP.Ramp = 50;
            this.SETTING_MCP.Waittofinish = true;


            // Created before GetDT9812USBDeviceNames, which uses its device manager.
            if (this.dt9812_D1 == null)
            {
                this.dt9812_D1 = new DT9812();
            }

            this.GetDT9812USBDeviceNames();

            // The names added here are what Apply_CounterSettings and
            // modeComboBox_SelectionChanged parse back into CounterMode.
            this.modeComboBox.Items.Add(Enum.GetName(typeof(CounterMode), CounterMode.RateGenerator));
            this.modeComboBox.Items.Add(Enum.GetName(typeof(CounterMode), CounterMode.OneShot));
            this.modeComboBox.Items.Add(Enum.GetName(typeof(CounterMode), CounterMode.OneShotRepeat));
            this.modeComboBox.SelectedIndex = 0;
            // Default clock and buffer count come from the board object.
            this.clockFreqTextBox.Text = Convert.ToString(this.dt9812_D1.AIn_Default_Frequency);
            this.txtSamplesPerBuffer.Text = this.dt9812_D1.AIn_NoofBuffers.ToString();
            this.FillCombo(this.cboGate, typeof(GateType));

            // Asks the user; on Yes it overwrites calibration, ranges, presets and thresholds. The
            // PSU object does not exist yet, so the PSU itself is not touched.
            this.Load_Configuration_Click(this,null);

            // The boxes show the thresholds that may have just been loaded, and validating them
            // stores them back and checks their range.
            this.tb_OC_V0.Text = this.VAL_OC_V0.ToString();
            this.tb_OC_V1.Text = this.VAL_OC_V1.ToString();
            this.tb_OC_V0_Validate(this);
            this.tb_OC_V1_Validate(this);


            // Sets the boxes from the presets, which reflect the configuration if it was loaded.
            this.tb_Set_VHV.Text = PSUDefaultValues[1].Output_Voltage;
            this.tb_Set_VOP.Text = PSUDefaultValues[0].Output_Voltage;

            // LogTimer must exist before Start_LogFile(false) at the end of this method starts it.
            MainWindow.LogTimer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.LogTimer.Tick += new EventHandler(this.LogTimer_Tick);
            MainWindow.LogTimer.Interval = new TimeSpan(0, 0, 0, 10);

            // The housekeeping, link-poll and ramp timers below all tick once a second; the ramp
            // timers act only on every second tick because of s_down.
            MainWindow.USB_HkTimer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.USB_HkTimer.Tick += new EventHandler(this.USB_HKTimer_Tick);
            MainWindow.USB_HkTimer.Interval = new TimeSpan(0, 0, 0, 1);

            MainWindow.ValsavelCheck_Timer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.ValsavelCheck_Timer.Tick += new EventHandler(this.ValsavelCheck_Timer_Tick);
            MainWindow.ValsavelCheck_Timer.Interval = new TimeSpan(0, 0, 0, 1);



            MainWindow.PSU_HkTimer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.PSU_HkTimer.Tick += new EventHandler(this.PSU_HKTimer_Tick);
            MainWindow.PSU_HkTimer.Interval = new TimeSpan(0, 0, 0, 1);


            // Created stopped; the dialog methods start them and the tick handlers stop them when
            // a ramp ends.
            MainWindow.SetScreen_Voltage_Timer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.SetScreen_Voltage_Timer.Tick += new EventHandler(this.SetScreenVoltage_Timer_Tick);
            MainWindow.SetScreen_Voltage_Timer.Interval = new TimeSpan(0, 0, 0, 1);  //every 1 sec

            MainWindow.SetMCP_Voltage_Timer = new System.Windows.Threading.DispatcherTimer();
            MainWindow.SetMCP_Voltage_Timer.Tick += new EventHandler(this.SetMCPVoltage_Timer_Tick);
            MainWindow.SetMCP_Voltage_Timer.Interval = new TimeSpan(0, 0, 0, 1);  //every 1 sec




            // Declare DataSet.
            this.dt = new System.Data.DataTable();
            // The table is wrapped in a DataSet so the grid can bind to its DefaultView.
            this._ds = new System.Data.DataSet();
            this._ds.Tables.Add(this.dt);


            // Declare DataRow and DataColumn variables.
            DataRow dr;
            DataColumn dc = new DataColumn();

            // Create new DataColumn, set DataType, ColumnName and add to DataTable.
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "Col1";
            dc.MaxLength = 100;
            dc.Caption = "Chan:";
            dt.Columns.Add(dc);

            // Create second column.
            dc = new DataColumn();
            dc.DataType = Type.GetType("System.String");
            dc.ColumnName = "Col2";
            dc.MaxLength = 100;
            dc.Caption = "Voltage [V]:";

            dt.Columns.Add(dc);



            // Eight rows, for channels 0..7; USB_Device1_HK writes their voltage column by row
            // index.
            for (int ii = 0; ii < 8; ii++)
            {
                dr = dt.NewRow();

                dr["Col1"] = Convert.ToString(ii);
                dr["Col2"] = "";

                dt.Rows.Add(dr);

            }
            // Bound through DefaultView, so writes to dt rows show up in dataGrid1.
            this.dataGrid1.ItemsSource = _ds.Tables[0].DefaultView;


            //Start Logfile
            this.Start_LogFile(false);
        }



        /// <summary>
        /// Adds every name of enumType and selects the first; the handlers parse these names back
        /// with EnumConverter.
        /// </summary>
        private void FillCombo(ComboBox cbo, Type enumType)
        {
            string[] arr;

            arr = Enum.GetNames(enumType);
            for (int ndx = 0; ndx < arr.Length; ndx++)
            {
                cbo.Items.Add(arr[ndx]);
            }

            cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets up the USB board and creates the PSU object.
        /// </summary>
        private void InitAll_Button_Click(object sender, RoutedEventArgs e)
        {
            this.InitAll_D1();
        }


        //button
        private void button3_Click_1(object sender, RoutedEventArgs e)
        {
            // One-click bring-up. It toggles the PSU port, sets up and tests the board, starts
            // continuous readout, clears the digital outputs and sets safe mode, starts the
            // counter, then opens a log with a dialog and starts housekeeping.
            if (this.boardselected == true)
            {
                // This is a toggle, so when the PSU port is already open this call closes it.
                this.Port_Open_Click(this, null);
                this.InitUSBboard();
                this.Test_AnalogSubsystem_SingleValue();
                this.Get_USB9812_AnalogInputGain();
                this.cb_ContinuousReadout.IsChecked = true;
                this.ApplyAnalogSettings();
                // Also a toggle, driven by the readout button caption that ApplyAnalogSettings has
                // just reset to "Start".
                this.Start_Analog_Readout_Click(this,null);
                // Writes 0 to the port but leaves DIGOUT as it was, so the next write from
                // Set_HVU_SAFE_ON sends DIGOUT | 0x04, including any bits DIGOUT still held.
                dt9812_D1.WriteDigValue(0);
                Set_HVU_SAFE_ON();
                // Counter setup: rate generator, no gate, internal clock, width 50, high-to-low
                // pulses, rate 12000000.
                dt9812_D1.SetTimerSettings(CounterMode.RateGenerator, GateType.None, OpenLayers.Base.DataFlow.Continuous,
                  OpenLayers.Base.ClockSource.Internal, 50, OpenLayers.Base.PulseType.HighToLow, 12000000f);

                dt9812_D1.Start_Timer_Counter();
                // With a dialog, so the user picks the log location.
                this.Start_LogFile(true);
                this.StartHk(true);
            }
            else
            {
                MessageBox.Show("Select USB board and PSU Com Port first !", "Notification");
            }
        }

        private void GetAvailableComports_Button_Click(object sender, RoutedEventArgs e)
        {
            this.GetComportNames();
        }

        /// <summary>
        /// Reads one text entry, creating the shared reader on first use. On any exception it
        /// returns a fixed error text, which callers receive as if it were the value.
        /// </summary>
        private string cfgFileReadItem(string strentry, string strcaption)
        {
            try
            {
                if (this.MyCfgFile == null)
                {
                    this.MyCfgFile = new IniFile.CfgFile(this.ConfigFilename);
                }
                string str = this.MyCfgFile.getValue(strcaption, strentry, true);

                Writelogger(logtype.Info, "Reading  caption:" + strcaption + "  entry:" + strentry + " value: " + str + " ok!");
                return str;

            }
            catch (Exception e)
            {
                Writelogger(logtype.Error, "Error Reading Configuration from config file" + this.ConfigFilename + "  caption:" + strcaption + "  entry:" + strentry + e.Message);
                return "Error reading Item from Config File";
            }
        }

        /// <summary>
        /// A relative name, resolved against the working directory.
        /// </summary>
        private string ConfigFilename = "HVU_EGSE.cfg";
        /// <summary>
        /// Lists the unit and EGSE sections named in the config and selects the first of each;
        /// errors are only logged.
        /// </summary>
        private void ReadConfiguration()
        {

            string E_entry = "";
            string E_caption = "";
            try
            {
                this.MyCfgFile = new IniFile.CfgFile(this.ConfigFilename);

                E_caption = "AVAILABLE_MODELS";
                // getCaptionNames lists the entries under the given section; those names become
                // the choices for HVU_UNIT and EGSE_UNIT.
                this.cb_Avail_Units.ItemsSource = this.MyCfgFile.getCaptionNames(E_caption);

                this.cb_Avail_Units.SelectedIndex = 0;

                E_caption = "AVAILABLE_EGSES";
                this.cb_Avail_EGSE.ItemsSource = this.MyCfgFile.getCaptionNames(E_caption);
                this.cb_Avail_EGSE.SelectedIndex = 0;


            }
            catch (Exception e)
            {
                Writelogger(logtype.Error, "Error Reading Configuration from config file" + this.ConfigFilename + "  caption:" + E_caption + "  entry:" + E_entry + e.Message);
            }
        }

        /// <summary>
        /// Reads and parses one number. Any failure, missing entry or bad text alike, returns 0
        /// after an error log.
        /// </summary>
        private double cfg_Getentry_double(string str_caption, string str_entry)
        {
            string str = "";
            try
            {
                str = this.MyCfgFile.getValue(str_caption, str_entry, true);
                double dval = Convert.ToDouble(str);
                Writelogger(logtype.Info, "Reading  caption:" + str_caption + "  entry:" + str_entry + " value: " + str + " ok!");
                return dval;
            }
            catch (Exception)
            {
                Writelogger(logtype.Error, "Reading  caption:" + str_caption + "  entry:" + str_entry + " value: ");
                // A missing EGSE factor thus becomes 0. WriteAnalogValConvertNew then divides by
                // it and gets Infinity or NaN rather than an exception.
                return 0;
            }

        }

        /// <summary>
        /// After a Yes confirmation, reloads the selected unit's calibration, the allowed ranges,
        /// the selected EGSE's calibration, the PSU presets and the overcurrent thresholds, then
        /// pushes the presets to the PSU if one exists.
        /// </summary>
        private void Load_Configuration_Click(object sender, RoutedEventArgs e)
        {
            string str="";
            string E_entry = "";
            string E_caption = "";

            // A combo with no selection gives a null SelectedItem, and this throws before the try
            // block is reached.
            this.HVU_UNIT = this.cb_Avail_Units.SelectedItem.ToString();
            this.EGSE_UNIT = this.cb_Avail_EGSE.SelectedItem.ToString();


            MessageBoxResult result = MessageBox.Show("Caution - Do you want to load the selected HVU configuration of: " + this.HVU_UNIT + " ? PSU will be switched off and new settings will be programmed", "Caution - Please confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    IniFile.CfgFile myCfgFile = new IniFile.CfgFile(this.ConfigFilename);
                    // Unit entries live under "UNIT_" + the selected name.
                    E_caption = "UNIT_" + HVU_UNIT;
                    E_entry = "CST_CTRL_MCP_FACTOR";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    // Unit and range entries are parsed one at a time, and the first failure jumps
                    // to the catch, so the entries after it keep their previous values.
                    this.CST_CTRL_MCP_FACTOR = Convert.ToDouble(str);
                   
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");


                    E_entry = "CST_CTRL_MCP_OFFSET";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_CTRL_MCP_OFFSET = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_CTRL_SCREEN_FACTOR";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_CTRL_SCREEN_FACTOR = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_CTRL_SCREEN_OFFSET";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_CTRL_SCREEN_OFFSET = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_MCP_F";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_MCP_F = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_MCP_O";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_MCP_O = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_IMCP_F";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_IMCP_F = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_IMCP_O";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_IMCP_O = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_SCREEN_F";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_SCREEN_F = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_SCREEN_O";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_SCREEN_O = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_TEMP1_F";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_TEMP1_F = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_TEMP1_O";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_TEMP1_O = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "CST_HK_TEMP2_F";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_TEMP2_F = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    E_entry = "CST_HK_TEMP2_O";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.CST_HK_TEMP2_O = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + " value: " + str + " ok!");

                    // EGSE ALLOWED RANGES

                    E_caption = "egse_allowed_range";
                    // Allowed ranges, read in Min/Max pairs; nothing checks that a Min is below
                    // its Max.
                    E_entry = "cst_OC_V0_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_OC_V0_Min = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_OC_V0_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_OC_V0_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");



                    E_entry = "cst_OC_V1_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_OC_V1_Min = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_OC_V1_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_OC_V1_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");



                    E_entry = "cst_VHV_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_VHV_Min = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_VHV_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_VHV_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");




                    E_entry = "cst_VOP_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_VOP_Min = Convert.ToDouble(str);

                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_VOP_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_VOP_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_Screen_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_Screen_Min = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_Screen_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_Screen_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_MCP_Min";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_MCP_Min = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");

                    E_entry = "cst_MCP_Max";
                    str = myCfgFile.getValue(E_caption, E_entry, true);

                    this.cst_MCP_Max = Convert.ToDouble(str);
                    Writelogger(logtype.Info, "Reading  caption:" + E_caption + "  entry:" + E_entry + "value: " + str + " ok!");




                    //EGSE


                    E_caption = "EGSE_" + EGSE_UNIT;
                    // EGSE entries go through cfg_Getentry_double, so each failure becomes 0 on
                    // its own instead of stopping the remaining reads.
                    E_entry = "EGSE_CST_CTRL_MCP_FACTOR";
                    this.EGSE_CST_CTRL_MCP_FACTOR = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_CTRL_MCP_OFFSET";
                    this.EGSE_CST_CTRL_MCP_OFFSET = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_CTRL_SCREEN_FACTOR";
                    this.EGSE_CST_CTRL_SCREEN_FACTOR = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_CTRL_SCREEN_OFFSET";
                    this.EGSE_CST_CTRL_SCREEN_OFFSET = this.cfg_Getentry_double(E_caption, E_entry);


                    E_entry = "EGSE_CST_HK_MCP_F";
                    this.EGSE_CST_HK_MCP_F = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_HK_MCP_O";
                    this.EGSE_CST_HK_MCP_O = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_HK_IMCP_F";
                    this.EGSE_CST_HK_IMCP_F = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_HK_IMCP_O";
                    this.EGSE_CST_HK_IMCP_O = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_HK_SCREEN_F";
                    this.EGSE_CST_HK_SCREEN_F = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_HK_SCREEN_O";
                    this.EGSE_CST_HK_SCREEN_O = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_TEMP1_F";
                    this.EGSE_CST_TEMP1_F = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_TEMP1_O";
                    this.EGSE_CST_TEMP1_O = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_TEMP2_F";
                    this.EGSE_CST_TEMP2_F = this.cfg_Getentry_double(E_caption, E_entry);

                    E_entry = "EGSE_CST_TEMP2_O";
                    this.EGSE_CST_TEMP2_O = this.cfg_Getentry_double(E_caption, E_entry);


                    // Preset values are stored as the raw strings from the file and reach the PSU
                    // unparsed.
                    E_caption = "PSU1";
                    E_entry = "Output_Voltage";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[0].Output_Voltage = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "Current_Limit";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[0].Current_Limit = str;


                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "OverCurrent_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[0].OverCurrent_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "OverVoltage_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[0].OverVoltage_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "Range";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[0].Range = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_caption = "PSU2";
                    E_entry = "Output_Voltage";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[1].Output_Voltage = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "Current_Limit";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[1].Current_Limit = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "OverCurrent_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[1].OverCurrent_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "OverVoltage_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[1].OverVoltage_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "Range";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[1].Range = str;


                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    // AUX has no Range entry, matching the built-in presets.
                    E_caption = "AUX";
                    E_entry = "Output_Voltage";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[2].Output_Voltage = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "Current_Limit";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[2].Current_Limit = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    E_entry = "OverCurrent_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[2].OverCurrent_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");


                    E_entry = "OverVoltage_Protection";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.PSUDefaultValues[2].OverVoltage_Protection = str;

                    Writelogger(logtype.Info, "Reading  Caption:" + E_caption + "  Entry: " + E_entry + " value: " + str + " ok!");

                    // The thresholds are not range-checked here; Window_Initialized and StartHVU
                    // copy them into the boxes and validate them there.
                    E_caption = "OC_THRESHOLD";
                    E_entry = "VAL_OC_V1";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.VAL_OC_V1 = Convert.ToDouble(str);

                    E_entry = "VAL_OC_V0";
                    str = myCfgFile.getValue(E_caption, E_entry, true);
                    this.VAL_OC_V0 = Convert.ToDouble(str);

                    // With a PSU object, the new presets are copied in; only when its port is open
                    // are the outputs switched off and the defaults sent.
                    if (this.ql355tp_D1 != null)
                    {
                        this.PSU_DefineDefaultValues();
                        if (ql355tp_D1.serialPortWrapper != null && ql355tp_D1.serialPortWrapper._serialPort1.IsOpen == true)
                        {
                            PSU_All_Off();
                            ql355tp_D1.SetDefaultValues();
                            Writelogger(logtype.Info, "PSU switched off and set to new default settings!");
                        }
                    }
                }
                catch (Exception EE)
                {
                    Writelogger(logtype.Error, "Error Reading Configuration from config file" + this.ConfigFilename + "  caption:" + E_caption + "  entry:" + E_entry + EE.Message);
                }


            }
            else
            {
            }


        }

        /// <summary>
        /// Rereads only the unit and EGSE lists; loading their values still needs
        /// Load_Configuration_Click.
        /// </summary>
        private void ReRead_CFG_File_Click(object sender, RoutedEventArgs e)
        {
            this.ReadConfiguration();
            Writelogger(logtype.Info, "Configuration file " + this.ConfigFilename + " re-read !");
        }

        /// <summary>
        /// Writes a fixed set of literal values under sections PSU, EGSE_ALLOWED_RANGE and USB and
        /// saves; nothing from the current settings is written.
        /// </summary>
        private void Save_Configuration_Click(object sender, RoutedEventArgs e)
        {
            IniFile.CfgFile myCfgFile = new IniFile.CfgFile(this.ConfigFilename);

            myCfgFile.setValue("PSU", "Com Port", "COM4", true);
            myCfgFile.setValue("PSU", "Com Port Baudrate", "19200", true);
            myCfgFile.setValue("PSU", "Output Voltage 1", "2.5", true);
            myCfgFile.setValue("PSU", "Output Voltage 2", "3.3", true);
            myCfgFile.setValue("PSU", "Output Current 1", "0.1", true);
            myCfgFile.setValue("PSU", "Output Current 2", "0.3", true);
            myCfgFile.setValue("PSU", "Over Voltage Protection 1", "4", true);
            myCfgFile.setValue("PSU", "Over Voltage Protection 2", "4", true);
            myCfgFile.setValue("PSU", "Over Current Protection 1", "1", true);
            myCfgFile.setValue("PSU", "Over Current Protection 2", "1", true);
            myCfgFile.setValue("PSU", "Voltage Limit 1", "4", true);
            myCfgFile.setValue("PSU", "Voltage Limit 2", "4", true);
            myCfgFile.setValue("PSU", "Current Limit 1", "1", true);
            myCfgFile.setValue("PSU", "Current Limit 2", "1", true);
            myCfgFile.setValue("PSU", "Range 1", "0", true);
            myCfgFile.setValue("PSU", "Range 2", "0", true);

            myCfgFile.setValue("EGSE_ALLOWED_RANGE", "cst_OC_V0_Min", "0.01", true);

            myCfgFile.setValue("USB", "Device Name", "DT9812-10V(00)", true);
            myCfgFile.setValue("USB", "Clock Frequency", "12e6", true);


            myCfgFile.Save();
        }

        /// <summary>
        /// Same as b_Apply_Click: applies the counter settings for device 1.
        /// </summary>
        private void b_Apply_Click_1(object sender, RoutedEventArgs e)
        {
            this.Apply_CounterSettings(1);
        }

        private void Button_StartHVU_Click(object sender, RoutedEventArgs e)
        {



        }

        /// <summary>
        /// Starts a log with a dialog when none is active, otherwise closes the current one.
        /// </summary>
        private void Start_Logfile_1_Menuitem_Click(object sender, RoutedEventArgs e)
        {
            if (this.LogFileActive_D1 == false)
            {
                this.Start_LogFile(true);

            }
            else
            {
                this.Stop_LogFile();
            }


        }
        #region hvu_control

        /// <summary>
        /// Tracks the HVU power bits; USB_Device1_HK shows "off" labels while it is false.
        /// </summary>
        private bool STATUS_HVU_ON;
        /// <summary>
        /// Copy of the digital output word. Each Set_HVU_* method changes its own bits and writes
        /// the whole value, so the methods keep each other's bits.
        /// </summary>
        private int DIGOUT;

        private void Set_HVU_ON()
        {
            //Turn on power supply for HVU electronics
            DIGOUT = DIGOUT | 0x03;

            // Example: DIGOUT 0x04 (safe mode) becomes 0x07, so safe mode stays set.
            dt9812_D1.WriteDigValue(DIGOUT);
            this.btn_HVU_PWR.Content = "SET HVU OFF";
            this.btn_HVU_PWR.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
            this.l_STATUS_EGSEPWR.Content = "POWER to HVU is ON";
            this.STATUS_HVU_ON = true;
            Writelogger(logtype.Info, "HVU was switched on");
            this.STATUS_HVU_ON = true;
        }

        private void Set_HVU_OFF()
        {
            //Turn off power supply for HVU electronics
            DIGOUT = DIGOUT & 0xFC;

            // Clears bits 0 and 1 and keeps bits 2..7: 0x07 becomes 0x04.
            dt9812_D1.WriteDigValue(DIGOUT);
            this.btn_HVU_PWR.Content = "SET HVU ON";
            this.btn_HVU_PWR.Background = new SolidColorBrush(System.Windows.Media.Colors.Gray);
            this.STATUS_HVU_ON = false;
            this.l_STATUS_EGSEPWR.Content = "POWER to HVU is OFF";
            Writelogger(logtype.Info, "HVU was switched off");

            this.STATUS_HVU_ON = false;
        }

        /// <summary>
        /// Toggles HVU power from STATUS_HVU_ON.
        /// </summary>
        private void btn_HVU_PWR_Click(object sender, RoutedEventArgs e)
        {
            if (this.STATUS_HVU_ON == false)
            {
                this.Set_HVU_ON();
            }
            else
            {
                this.Set_HVU_OFF();
            }
        }


        /// <summary>
        /// Sets bit 2 in DIGOUT and leaves the power bits as they are.
        /// </summary>
        private void Set_HVU_SAFE_ON()
        {
            //Switch on the relays to short MCP, SCREEN and KAP to ground and disable the power supply for 12 V
            DIGOUT = DIGOUT | 0x04;

            dt9812_D1.WriteDigValue(DIGOUT);
            btn_HVU_SAFE.Content = "ARM HVU";
            btn_HVU_SAFE.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);


            STATUS_HVU_SAFE = true;

            this.l_STATUS_SAFEMODE.Content = "HV is in SAFE MODE";
            Writelogger(logtype.Info, "HVU SAFE MODE activated");
            this.STATUS_HVU_SAFE = true;
        }

        private void Set_HVU_SAFE_OFF()
        {
            //Switch off the relays to short MCP, SCREEN and KAP to ground and disable the power supply for 12 V
            DIGOUT = DIGOUT & 0xFB;
            // Clears only bit 2: 0x07 becomes 0x03.
            dt9812_D1.WriteDigValue(DIGOUT);
            btn_HVU_SAFE.Content = "SET HVU SAFE";
            btn_HVU_SAFE.Background = new SolidColorBrush(System.Windows.Media.Colors.Yellow);

            this.l_STATUS_SAFEMODE.Content = "HV is ARMED !";

            Writelogger(logtype.Info, "HVU SAFE MODE disabled - HVU is Armed");
            this.STATUS_HVU_SAFE = false;
        }

        /// <summary>
        /// Toggles safe mode from STATUS_HVU_SAFE.
        /// </summary>
        private void btn_HVU_SAFE_Click(object sender, RoutedEventArgs e)
        {
            if (this.STATUS_HVU_SAFE == true)
            {
                this.Set_HVU_SAFE_OFF();
            }
            else
            {
                this.Set_HVU_SAFE_ON();
            }
        }
        #endregion   // hvu_state

        /// <summary>
        /// Writes the SCREEN and MCP boxes to the outputs at once, without a ramp, when each passes
        /// verification.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tb_SET_SCREEN_Validate(this) == true)
                {
                    this.Set_ScreenVoltage(SETTING_SCREEN.GoalVal);
                }
                if (tb_SET_MCP_Validate(this) == true)
                {
                    this.Set_MCPVoltage(SETTING_MCP.GoalVal);
                }
            }
            catch (Exception ee)
            {
                Writelogger(logtype.Error, "Error Writing Analog Output Value" + tb_SET_SCREEN.Text + "    " + ee.Message);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

        }

        //Write analog output
        public bool WriteAnalogValConvertNew(int channel, double value, double model_factor, double model_offset, double EGSE_factor, double EGSE_offset, string unit)
        {

            try
            {
                // Inverse of HK_CONVERT. Example: value 8, unit factor 0.5, unit offset -3, EGSE
                // offset -4, EGSE factor 2 give (4 - 3 + 4) / 2 = 2.5 V at the board. An EGSE
                // factor of 0 gives Infinity or NaN instead of an exception.
                double mval = (value * model_factor + model_offset - EGSE_offset) / EGSE_factor;

                // A rejected write returns false without logging; callers then leave ActualVal
                // unchanged.
                if (dt9812_D1.SetAnalog(channel, mval) == false)
                {
                    return false;
                }

                // Logged through logger directly, so it does not reach Statusbar_Textout.
                logger.Info("Analog Value written:" + String.Format("{0:0.000}", mval) + " ->  " + Convert.ToString(value) + unit);
                return true;
            }
            catch (OlException olEx)
            {
                logger.Error(olEx.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes AValue to output channel 0 and, only on success, makes it
        /// SETTING_SCREEN.ActualVal, which Verify_MCP_Setting compares against.
        /// </summary>
        private bool Set_ScreenVoltage(double AValue)
        {
            try
            {
                if (this.WriteAnalogValConvertNew(0, AValue, CST_CTRL_SCREEN_FACTOR, CST_CTRL_SCREEN_OFFSET, EGSE_CST_CTRL_SCREEN_FACTOR, EGSE_CST_CTRL_SCREEN_OFFSET, "V") == false)
                {
                    return false;
                }
                this.tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

                this.SETTING_SCREEN.ActualVal = AValue;
                return true;


            }
            catch (Exception e)
            {
                Writelogger(logtype.Error, "Error Writing Analog Output Value" + Convert.ToString(AValue) + "    " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Same as Set_ScreenVoltage, for output channel 1 and SETTING_MCP.
        /// </summary>
        private bool Set_MCPVoltage(double AValue)
        {
            try
            {
                if (this.WriteAnalogValConvertNew(1, AValue, CST_CTRL_MCP_FACTOR, CST_CTRL_MCP_OFFSET, EGSE_CST_CTRL_MCP_FACTOR, EGSE_CST_CTRL_MCP_OFFSET, "V") == false)
                {
                    return false;
                }
                this.tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                this.SETTING_MCP.ActualVal = AValue;

               
                return true;
            }

            catch (Exception e)
            {
                Writelogger(logtype.Error, "Error Writing Analog Output Value" + Convert.ToString(AValue) + "    " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts a SCREEN value only within the configured range and strictly above the current
        /// MCP ActualVal. Example: MCP at 800 rejects 800 and accepts 801.
        /// </summary>
        private bool Verify_SCREEN_Setting(double value)
        {
            try
            {
                if ((value > cst_Screen_Max) || (value < cst_Screen_Min))
                {
                    MessageBox.Show("Screen Voltage out of allowwed range: Min:" + cst_Screen_Min.ToString() + " Max:" + cst_Screen_Max.ToString(), "Error");
                    Writelogger(logtype.Error, "Set Screen to " + value.ToString() + " V - Screen Voltage has to be always higher than MCP voltage !");
                    return false;
                }
                else
                {

                    if (value > SETTING_MCP.ActualVal)
                    {

                        // Side effect: a passing value becomes the next ramp step, a failed
                        // ordering test resets NextStep to ActualVal, and a range failure leaves
                        // it as it was.
                        SETTING_SCREEN.NextStep = value;
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Not possible : Screen Voltage has to be more positive than MCP voltage !" + value.ToString(), "Error");
                        Writelogger(logtype.Error, "Set Screen to " + value.ToString() + " V - Screen Voltage has to be always higher than MCP voltage !");
                        SETTING_SCREEN.NextStep = SETTING_SCREEN.ActualVal;
                        return false;
                    }
                }
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Writelogger(logtype.Error, "Set Screen Voltage " + err.Message);
                return false;
                // Problem with the input, returning a flag value.
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set Screen Voltage " + ol.Message);
                return false;
            }

        }

        /// <summary>
        /// Parses the SCREEN box and verifies it; the verification also sets
        /// SETTING_SCREEN.NextStep.
        /// </summary>
        private bool tb_SET_SCREEN_Validate(object sender)
        {
            try
            {
                return this.Verify_SCREEN_Setting(float.Parse(this.tb_SET_SCREEN.Text));
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                return false;
            }
        }

        #region Status bar
        private void Statusbar_Textout(string text)
        {
        }
        #endregion  // Status bar

        /// <summary>
        /// Collects an MCP goal and ramp step, either from a dialog or straight from the box when
        /// ignoredlg is true. A goal that passes verification starts the ramp timer; otherwise goal
        /// and box fall back to the current value.
        /// </summary>
        private bool SetVoltageMCPDlg(object sender, bool ignoredlg)
        {
            
            SO_EUI_HVU_EGSE.Dialogs.SetVoltageDialog dlg = new SO_EUI_HVU_EGSE.Dialogs.SetVoltageDialog("Set MCP Voltage :");
            // The dialog is filled from the current value, the box text and the current ramp; with
            // ignoredlg those same fields become the goal and ramp without being shown.
            dlg.s_Start = SETTING_MCP.ActualVal.ToString();
            dlg.s_Goal = tb_SET_MCP.Text;
            dlg.s_Ramp = SETTING_MCP.Ramp.ToString();

            bool b_setvoltage;
            if (ignoredlg == true)
            {
                b_setvoltage = true;
            }
            else
            {
                if (dlg.ShowDialog() == true)
                {
                    // The remote copy takes the accepted goal, so the next poll sees no difference
                    // and does not start a ramp back.
                    if (Valsavel != null)
                    {
                        this.Valsavel.status.d_Setting_MCP = float.Parse(dlg.s_Goal);

                    }
                    b_setvoltage = true;
                }
                else
                {
                    b_setvoltage = false;
                }
            }

            if (b_setvoltage == true)
            {
                SETTING_MCP.Active = true;

                // The dialog only closes with numbers in goal and ramp.
                SETTING_MCP.GoalVal = float.Parse(dlg.s_Goal);
                tb_SET_MCP.Text = SETTING_MCP.GoalVal.ToString();

                SETTING_MCP.Ramp = float.Parse(dlg.s_Ramp);

                // Only the goal is verified here, against the current SCREEN value; each step is
                // verified again as the ramp runs.
                if (Verify_MCP_Setting(SETTING_MCP.GoalVal) == true)
                {

                    // With s_down at 2, the first step is written on the second tick after the
                    // start.
                    SETTING_MCP.s_down = 2;
                    SetMCP_Voltage_Timer.Start();
                    Writelogger(logtype.Info, "MCP Ramp up/down started! Actual: " + SETTING_MCP.ActualVal.ToString() + " V Goal: " + SETTING_MCP.GoalVal.ToString() + " V ");
                    return true;
                }
                else
                {
                    tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    tb_SET_MCP.Text = SETTING_MCP.ActualVal.ToString();
                    SETTING_MCP.GoalVal = SETTING_MCP.ActualVal;
                    // The remote copy follows, so the poll does not ask for the rejected value again.
                    if (Valsavel != null)
                    {
                        this.Valsavel.status.d_Setting_MCP = SETTING_MCP.GoalVal;
                    }
                    return false;
                }
            }
            else
            {
                // Cancel leaves the ramp state untouched and restores the box to the current
                // value.
                tb_SET_MCP.Text = SETTING_MCP.ActualVal.ToString();
                return false;
            }
        }


        /// <summary>
        /// Same flow as SetVoltageMCPDlg, for the SCREEN channel.
        /// </summary>
        private bool SetVoltageScreenDlg(object sender, bool ignoredlg)
        {
            bool b_setvoltage;
            SO_EUI_HVU_EGSE.Dialogs.SetVoltageDialog dlg = new SO_EUI_HVU_EGSE.Dialogs.SetVoltageDialog("Set SCREEN Voltage :");
            dlg.s_Start = SETTING_SCREEN.ActualVal.ToString();
            dlg.s_Goal = tb_SET_SCREEN.Text;
            dlg.s_Ramp = SETTING_SCREEN.Ramp.ToString();

            if (ignoredlg == true)
            {
                b_setvoltage = true;
            }
            else
            {
                if (dlg.ShowDialog() == true)
                {
                    if (Valsavel != null)
                    {
                        this.Valsavel.status.d_Setting_Screen = float.Parse(dlg.s_Goal);
                       
                    }




                    b_setvoltage = true;
                }
                else
                {
                    b_setvoltage = false;
                }
            }

            if (b_setvoltage == true)
            {
                SETTING_SCREEN.Active = true;

                SETTING_SCREEN.GoalVal = float.Parse(dlg.s_Goal);
                tb_SET_SCREEN.Text = SETTING_SCREEN.GoalVal.ToString();

                SETTING_SCREEN.Ramp = float.Parse(dlg.s_Ramp);

                if (Verify_SCREEN_Setting(SETTING_SCREEN.GoalVal) == true)
                {

                    SETTING_SCREEN.s_down = 2;
                    SetScreen_Voltage_Timer.Start();
                    Writelogger(logtype.Info, "SCREEN Ramp up/down started! Actual: " + SETTING_SCREEN.ActualVal.ToString() + " V Goal: " + SETTING_SCREEN.GoalVal.ToString() + " V ");

                    return true;
                }
                else
                {
                    tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    tb_SET_SCREEN.Text = SETTING_SCREEN.ActualVal.ToString();
                    SETTING_SCREEN.GoalVal = SETTING_SCREEN.ActualVal;
                    if (Valsavel != null)
                    {
                        this.Valsavel.status.d_Setting_Screen = SETTING_SCREEN.GoalVal;
                    }

                    return false;
                }
            }
            else
            {
                tb_SET_SCREEN.Text = SETTING_SCREEN.ActualVal.ToString();
                return false;
            }
        }

        /// <summary>
        /// Enter opens the SCREEN dialog with the typed text as the proposed goal.
        /// </summary>
        private void tb_SET_SCREEN_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {

                this.SetVoltageScreenDlg(this, false);
            }
        }
 
        /// <summary>
        /// Leaving the box verifies the typed text, which shows a message when it fails, and then
        /// replaces it with the current value, so nothing typed takes effect without Enter.
        /// </summary>
        private void tb_SET_SCREEN_LostFocus(object sender, RoutedEventArgs e)
        {
            tb_SET_SCREEN_Validate(this);
            tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            tb_SET_SCREEN.Text = SETTING_SCREEN.ActualVal.ToString();
        }

        private void tb_SET_SCREEN_TextChanged(object sender, TextChangedEventArgs e)
        {

            tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }




        /// <summary>
        /// Accepts an MCP value only within the configured range and strictly below the current
        /// SCREEN ActualVal. Example: SCREEN at 10 rejects an MCP of 10 and accepts 9.
        /// </summary>
        private bool Verify_MCP_Setting(double value)
        {
            try
            {
                if ((value > cst_MCP_Max) || (value < cst_MCP_Min)) 
                {
                    MessageBox.Show("MCP Voltage out of allowed range: Min:" + cst_MCP_Min.ToString() + " Max:" + cst_MCP_Max.ToString(), "Error");
                    Writelogger(logtype.Error, "Set MCP to " + value.ToString() + " V - Screen Voltage has to be always higher than MCP voltage !");
                    return false;
                }
                else
                {
                    if (value < SETTING_SCREEN.ActualVal)
                    {

                        SETTING_MCP.NextStep = value;
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Not possible : MCP Voltage has to be more negative than SCREEN voltage !" + value.ToString(), "Error");
                        Writelogger(logtype.Error, "Set MCP to " + value.ToString() + " V - Screen Voltage has to be always higher than MCP voltage !");
                        SETTING_MCP.NextStep = SETTING_MCP.ActualVal;
                        return false;
                    }
                }
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set MCP Voltage " + ol.Message);
                return false;
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Statusbar_Textout(" Set MCP Voltage " + err.Message);
                Writelogger(logtype.Error, "Set MCP Voltage " + err.Message);
                return false;
                // Problem with the input, returning a flag value.
            }
        }
        /// <summary>
        /// Parses the MCP box and verifies it, which also sets SETTING_MCP.NextStep.
        /// </summary>
        private bool tb_SET_MCP_Validate(object sender)
        {
            try
            {

               return  this.Verify_MCP_Setting(float.Parse(this.tb_SET_MCP.Text));
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                return false;
            }


        }

        /// <summary>
        /// Enter opens the MCP dialog with the typed text as the proposed goal.
        /// </summary>
        private void tb_SET_MCP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
               
                this.SetVoltageMCPDlg(this, false);
            }
        }

        private void tb_SET_MCP_TextChanged(object sender, TextChangedEventArgs e)
        {

            tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }
        #region VHV_VOP_Setting
        /// <summary>
        /// Sends the VHV box to PSU output UNIT2 when the value is within range. The text is parsed
        /// as float, so the double sent as text is the float nearest the typed value, written with
        /// more digits than were typed.
        /// </summary>
        private void tb_SET_VHV_Validate(object sender)
        {
            try
            {
                double vhv = float.Parse(this.tb_Set_VHV.Text);
                if (ql355tp_D1 == null)
                {
                    Writelogger(logtype.Error, "PSU: Set VHV - device not initialized");
                }
                else if((vhv >= cst_VHV_Min) && (vhv <= cst_VHV_Max))
                {
                    this.ql355tp_D1.SetVoltage(QL355TP.UNIT2, vhv.ToString());
                    tb_Set_VHV.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                
                }
                else
                {
                    MessageBox.Show("Not possible to set VHV to " + this.tb_Set_VHV.Text + "! -  VHV Voltage has to be within range: " + cst_VHV_Min.ToString()+ "/" + cst_VHV_Max.ToString() + "V", "Error");
                    Writelogger(logtype.Error, "Range Error: Set VHV to " + this.tb_Set_VHV.Text + "V");
                }

            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set VHV Voltage " + ol.Message);
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Statusbar_Textout(" Set VHV Voltage " + err.Message);
                Writelogger(logtype.Error, "Set VHV Voltage " + err.Message);
                // Problem with the input, returning a flag value.
            }
        }
        /// <summary>
        /// Sends the VOP box to PSU output UNIT1 when the value is within range, parsed through
        /// float like VHV.
        /// </summary>
        private void tb_SET_VOP_Validate(object sender)
        {
            try
            {

                double vop = float.Parse(this.tb_Set_VOP.Text);
                if (ql355tp_D1 == null)
                {
                    Writelogger(logtype.Error, "PSU: Set VOP - device not initialized");
                }
                else if ((vop >= cst_VOP_Min) && (vop <= cst_VOP_Max))
                {
                    this.ql355tp_D1.SetVoltage(QL355TP.UNIT1, vop.ToString());
                    tb_Set_VOP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

                }
                else
                {
                    MessageBox.Show("Not possible to set VOP to " + this.tb_Set_VOP.Text + "! -  VOP Voltage has to be within range: " + cst_VOP_Min.ToString() + "/" + cst_VOP_Max.ToString() + "V", "Error");
                    Writelogger(logtype.Error, "Range Error: Set VOP to " + this.tb_Set_VOP.Text + "V");
                }
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set VOP Voltage " + ol.Message);
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Statusbar_Textout(" Set VOP Voltage " + err.Message);
                Writelogger(logtype.Error, "Set VOP Voltage " + err.Message);
                // Problem with the input, returning a flag value.
            }
        }

        /// <summary>
        /// Enter sends the VOP value.
        /// </summary>
        private void tb_VOP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.tb_SET_VOP_Validate(this);
            }
        }

        /// <summary>
        /// Red marks a VOP value not yet sent.
        /// </summary>
        private void tb_Set_VOP_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_Set_VOP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        /// <summary>
        /// Enter sends the VHV value.
        /// </summary>
        private void tb_VHV_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                tb_SET_VHV_Validate(this);
            }
        }

        /// <summary>
        /// Red marks a VHV value not yet sent.
        /// </summary>
        private void tb_Set_VHV_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_Set_VHV.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }
        #endregion  //VHV_VOP_Setting

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Sets up the board, writes the current goals, starts continuous acquisition and
        /// housekeeping, and leaves the HVU in safe mode with power off. Nothing after the setup
        /// runs if InitUSBboard fails.
        /// </summary>
        private void Easy_USB_Setup()
        {
            if (this.InitUSBboard() == true)
            {

                // InitUSBboard has already written these goals; they are written once more here.
                if (tb_SET_SCREEN_Validate(this) == true)
                {
                    this.Set_ScreenVoltage(SETTING_SCREEN.GoalVal);
                }
                if (tb_SET_MCP_Validate(this) == true)
                {
                    this.Set_MCPVoltage(SETTING_MCP.GoalVal);


                }

                //Initialize the analog part of board
                ApplyAnalogSettings();

                // Housekeeping starts before acquisition; until the first buffers arrive it works
                // from the board's last status values.
                StartHk(true);
                this.Start_Analog_Readout();

                // Safe mode is set before power is cleared, so the HVU is never powered and armed
                // at the end of setup.
                Set_HVU_SAFE_ON();
                Set_HVU_OFF();
            }
            else
            {
                Writelogger(logtype.Error, "Easy USB Setup: Error to set up the USB board");
            }

        }


       

        /// <summary>
        /// Starts true although nothing has been written to the port yet, so the first click of
        /// btn_HVU_SAFE clears safe mode.
        /// </summary>
        bool STATUS_HVU_SAFE=true;
        /// <summary>
        /// Only button3_Click_1 checks this.
        /// </summary>
        private bool boardselected = true;
        /// <summary>
        /// Full start: board setup and goals, continuous readout, PSU port open with defaults, PSU
        /// setpoints, housekeeping, thresholds, and finally safe mode with HVU power off.
        /// </summary>
        private void StartHVU()
        {
            this.InitUSBboard();
            if (tb_SET_SCREEN_Validate(this) == true)
            {
                this.Set_ScreenVoltage(SETTING_SCREEN.GoalVal);
            }
            if (tb_SET_MCP_Validate(this) == true)
            {
                this.Set_MCPVoltage(SETTING_MCP.GoalVal);


            }

            //Initialize the analog part of board
            ApplyAnalogSettings();
            // ApplyAnalogSettings resets the readout button to "Start"; this call then starts
            // acquisition.
            this.Start_Analog_Readout();


            //Initialize the PSU
            this.PSU_Open_ComPort_D1((string)this.cb_AvailableComports.SelectedItem);

            //PSU was initilaiized with default values from cfg file
            this.tb_SET_VHV_Validate(this);
            // Sent after the port has been opened, so the PSU receives the box values on top of
            // the defaults it was just given.
            this.tb_SET_VOP_Validate(this);

            // The PSU housekeeping timer starts here only when b_USE_PSU is true.
            StartHk(true);

            this.Button_StartHVU.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGreen);
            this.Button_StartHVU.Content = "Stop HVU";


            // Copying the thresholds into the boxes and validating them stores them back and
            // checks their range.
            this.tb_OC_V0.Text = this.VAL_OC_V0.ToString();
            this.tb_OC_V1.Text = this.VAL_OC_V1.ToString();
            this.tb_OC_V0_Validate(this);
            this.tb_OC_V1_Validate(this);
            // The boxes are reset to the presets after the values above have already been sent.
            this.tb_Set_VHV.Text = PSUDefaultValues[1].Output_Voltage;
            this.tb_Set_VOP.Text = PSUDefaultValues[0].Output_Voltage;
             // Leaves the HVU in safe mode with power off; arming and power-on stay manual.
             Set_HVU_SAFE_ON();
             Set_HVU_OFF();
        }

        /// <summary>
        /// Shuts down in the reverse order of arming: HVU power off, then safe mode on, then PSU
        /// outputs off.
        /// </summary>
        private void StopHVU()
        {
            Set_HVU_OFF();
            Set_HVU_SAFE_ON();
            this.PSU_All_Off();

            this.Button_StartHVU.Background = new SolidColorBrush(System.Windows.Media.Colors.Gray);
            this.Button_StartHVU.Content = "Start HVU";
        }

        /// <summary>
        /// Red marks a threshold not yet validated.
        /// </summary>
        private void tb_OC_V0_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_OC_V0.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        private void tb_SET_SCREEN_TextChanged_1(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Leaving the box validates the V0 threshold.
        /// </summary>
        private void tb_OC_V0_LostFocus(object sender, RoutedEventArgs e)
        {
            this.tb_OC_V0_Validate(this);
        }

        /// <summary>
        /// Leaving the box validates the V1 threshold.
        /// </summary>
        private void tb_OC_V1_LostFocus(object sender, RoutedEventArgs e)
        {
            this.tb_OC_V1_Validate(this);
        }

        /// <summary>
        /// Enter validates the V0 threshold.
        /// </summary>
        private void tb_OC_V0_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.tb_OC_V0_Validate(this);
            }
        }

        /// <summary>
        /// Enter validates the V1 threshold.
        /// </summary>
        private void tb_OC_V1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.tb_OC_V1_Validate(this);
            }
        }

        /// <summary>
        /// Parses the V0 overcurrent threshold in amperes and checks it against the allowed range.
        /// </summary>
        private void tb_OC_V0_Validate(object sender)
        {
            try
            {
                // The threshold takes the parsed value before the range test; the test only
                // decides between the message and turning the text black.
                this.VAL_OC_V0 = float.Parse(this.tb_OC_V0.Text);
                if ((VAL_OC_V0 > cst_OC_V0_Max) || (VAL_OC_V0 < cst_OC_V0_Min))
                {
                    MessageBox.Show("Overcurrent Setting V0 out of allowed range: Min:" + this.cst_OC_V0_Min.ToString() + " Max:" + this.cst_OC_V0_Max.ToString(), "Error");
                    Writelogger(logtype.Error, "Set Overcurrent Setting for V0 to " + this.VAL_OC_V0.ToString() + " A Out of allowed range !");
                }
                else
                {
                    this.tb_OC_V0.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set Overcurrent Setting for V0 " + ol.Message);
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Writelogger(logtype.Error, "Set Overcurrent Setting for V0 " + err.Message);
            }
        }

        /// <summary>
        /// Same as tb_OC_V0_Validate, for the V1 threshold.
        /// </summary>
        private void tb_OC_V1_Validate(object sender)
        {
            try
            {
                this.VAL_OC_V1 = float.Parse(this.tb_OC_V1.Text);
                if ((VAL_OC_V1 > cst_OC_V1_Max) || (VAL_OC_V1 < cst_OC_V1_Min))
                {
                    MessageBox.Show("Overcurrent Setting V1 out of allowed range: Min:" + this.cst_OC_V1_Min.ToString() + " Max:" + this.cst_OC_V1_Max.ToString(), "Error");
                    Writelogger(logtype.Error, "Set Overcurrent Setting for V1 to " + this.VAL_OC_V1.ToString() + " A Out of allowed range !");
                }
                else
                {
                    this.tb_OC_V1.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
            }
            catch (OlException ol)
            {
                MessageBox.Show(ol.Message, "Error");
                Writelogger(logtype.Error, "Set Overcurrent Setting for V1 " + ol.Message);
            }
            catch (System.FormatException err)
            {
                MessageBox.Show(err.Message, "Error");
                Writelogger(logtype.Error, "Set Overcurrent Setting for V1 " + err.Message);
            }
        }

        /// <summary>
        /// Red marks a V1 threshold not yet validated.
        /// </summary>
        private void tb_OC_V1_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_OC_V1.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        /// <summary>
        /// Thresholds in amperes compared with the PSU output currents in PSU_Device1_HK;
        /// PSU_All_On raises them to 2 while the outputs come up.
        /// </summary>
        double VAL_OC_V1 = .05;
        double VAL_OC_V0 = .05;

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Toggles the AUX output according to the button caption.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if ((string)this.btn_AuxOn.Content == "Aux On")
            {
                this.Aux_On();
            }
            else
            {
                this.Aux_Off();
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs the same shutdown as Window_Closing, then closes the window.
        /// </summary>
        private void _Close(object sender, RoutedEventArgs e)
        {
            if (b_USE_PSU == true)
            {
                this.PSU_Close_ComPort_D1();
                MainWindow.PSU_HkTimer.Stop();
            }


            MainWindow.USB_HkTimer.Stop();
            MainWindow.ValsavelCheck_Timer.Stop();
            MainWindow.LogTimer.Stop();
            this.Stop_Analog_Readout();

            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs Easy_USB_Setup.
        /// </summary>
        private void USB_Quick_Setup(object sender, RoutedEventArgs e)
        {
            this.Easy_USB_Setup();

        }

        double[] AnBuf = new double[8];

        #region HK2USB

        /// <summary>
        /// Unit output calibration defaults, used by Set_ScreenVoltage and Set_MCPVoltage until
        /// Load_Configuration_Click reads the "UNIT_" section.
        /// </summary>
        private double CST_CTRL_MCP_FACTOR = 274.2;
        private double CST_CTRL_MCP_OFFSET = -37.107;

        private double CST_CTRL_SCREEN_FACTOR = 1728.1;
        private double CST_CTRL_SCREEN_OFFSET = 14.291;



        private double CST_HK_MCP_F = 0.0073;// HVU HK MCP F
        private double CST_HK_MCP_O = -3.855;// HVU HK MCP O

        private double CST_HK_IMCP_F = 0.0564;// HVU HK IMCP F
        private double CST_HK_IMCP_O = -2.504;       // HVU HK IMCP 0

        private double CST_HK_SCREEN_F = 0.0011;   //HVU HK SCREEN F
        private double CST_HK_SCREEN_O = -3.899;        //HVU HK SCREEN O


        /// <summary>
        /// Unit temperature factors; with factor 1 and offset 0, HK_CONVERT leaves the
        /// EGSE-converted value unchanged.
        /// </summary>
        private double CST_HK_TEMP1_F = 1;         //HVU HK Temp1 F
        private double CST_HK_TEMP2_F = 1;         //HVU Temp 2 F
        #endregion


        /// <summary>
        /// Selects the board chosen in the list, creating the board object if needed.
        /// </summary>
        private void USB9812_SetUSBDevice_Click(object sender, RoutedEventArgs e)
        {
            if (dt9812_D1 == null)
            {
                dt9812_D1 = new USB_DT9812.DT9812();
            }
            this.dt9812_D1.SetUSBDevice((string)this.cb_USBDeviceList.SelectedItem);
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starts or stops the HVU according to the button caption.
        /// </summary>
        private void Button_StartHVU_Click_1(object sender, RoutedEventArgs e)
        {
            if ((string)this.Button_StartHVU.Content == "Start HVU")
            {
                this.StartHVU();
            }
            else
            {
                this.StopHVU();
            }
        }

        /// <summary>
        /// Moves ActualVal one Ramp toward GoalVal without overshooting. Example: actual 10, goal
        /// 1000, ramp 500 gives 510, then 1000 instead of 1010. Equal values fall into the second
        /// branch and return the goal.
        /// </summary>
        private double Ramp_Calc_ScreenSetting()
        {
            double nextstep;
            if (SETTING_SCREEN.GoalVal > SETTING_SCREEN.ActualVal)
            {
                nextstep = SETTING_SCREEN.ActualVal + SETTING_SCREEN.Ramp;
                if (nextstep > SETTING_SCREEN.GoalVal)
                {
                    nextstep = SETTING_SCREEN.GoalVal;
                }
            }
            else
            {
                nextstep = SETTING_SCREEN.ActualVal - SETTING_SCREEN.Ramp;
                if (nextstep < SETTING_SCREEN.GoalVal)
                {
                    nextstep = SETTING_SCREEN.GoalVal;
                }
            }

            return nextstep;

        }
        /// <summary>
        /// Same stepping for MCP. Example going down: actual 300, goal 100, ramp 50 gives 250.
        /// </summary>
        private double Ramp_Calc_MCPSetting()
        {
            double nextstep;
            if (SETTING_MCP.GoalVal > SETTING_MCP.ActualVal)
            {
                nextstep = SETTING_MCP.ActualVal + SETTING_MCP.Ramp;
                if (nextstep > SETTING_MCP.GoalVal)
                {
                    nextstep = SETTING_MCP.GoalVal;
                }
            }
            else
            {
                nextstep = SETTING_MCP.ActualVal - SETTING_MCP.Ramp;
                if (nextstep < SETTING_MCP.GoalVal)
                {
                    nextstep = SETTING_MCP.GoalVal;
                }
            }

            return nextstep;

        }

        /// <summary>
        /// One ramp tick for SCREEN. Every second tick it computes the next step, verifies it
        /// against the MCP value in force, and writes it; a failed verification or write ends the
        /// ramp at the current value. Reaching the goal also ends it.
        /// </summary>
        private void SetScreenVoltage_Timer_Tick(object sender, EventArgs e)
        {
            SETTING_SCREEN.s_down--;
            if (SETTING_SCREEN.s_down == 0)
            {
                SETTING_SCREEN.s_down = 2;
                SETTING_SCREEN.NextStep = Ramp_Calc_ScreenSetting();
                // Each step is checked again because MCP may have moved since the ramp started; a
                // step that would drop SCREEN to or below MCP stops the ramp.
                if (Verify_SCREEN_Setting(SETTING_SCREEN.NextStep) == true)
                {
                    if(Set_ScreenVoltage(SETTING_SCREEN.NextStep))
                    {
                        this.tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        SETTING_SCREEN.ActualVal = SETTING_SCREEN.NextStep;
                        this.tb_SET_SCREEN.Text = SETTING_SCREEN.ActualVal.ToString();
                    }
                    else
                    {
                        // The goal is pulled back to the last written value, so the finish check
                        // below stops the timer on this same tick.
                        SETTING_SCREEN.Active = false;
                        SETTING_SCREEN.GoalVal = SETTING_SCREEN.ActualVal;
                        SetScreen_Voltage_Timer.IsEnabled = false;
                        Writelogger(logtype.Error, "SCREEN Ramp up/down: error USB out");
                    }
                }
                else
                {
                    SETTING_SCREEN.Active = false;
                    SETTING_SCREEN.GoalVal = SETTING_SCREEN.ActualVal;
                    SETTING_SCREEN.NextStep = SETTING_SCREEN.ActualVal;
                    SetScreen_Voltage_Timer.IsEnabled = false;
                    Writelogger(logtype.Error, "SCREEN Ramp up/down: error USB out");
                }

            }
            else
            {
                // On ticks with no step the box shows the goal in azure to mark a running ramp.
                tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Azure);
                tb_SET_SCREEN.Text = SETTING_SCREEN.GoalVal.ToString();
            }


            // Ends the ramp on the tick the goal is reached, or at once after a stop or an abort.
            if (SETTING_SCREEN.GoalVal == SETTING_SCREEN.ActualVal)
            {
                this.tb_SET_SCREEN.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                this.tb_SET_SCREEN.Text = SETTING_SCREEN.ActualVal.ToString();
                SETTING_SCREEN.Active = false;
                SetScreen_Voltage_Timer.IsEnabled = false;
                Writelogger(logtype.Info, "SCREEN Ramp up/down finished: " + SETTING_SCREEN.ActualVal.ToString() + " V");
            }

        }

        /// <summary>
        /// Same as SetScreenVoltage_Timer_Tick for MCP, except that the finish is not logged.
        /// </summary>
        private void SetMCPVoltage_Timer_Tick(object sender, EventArgs e)
        {
            SETTING_MCP.s_down--;
            if (SETTING_MCP.s_down == 0)
            {
                SETTING_MCP.s_down = 2;
                SETTING_MCP.NextStep = Ramp_Calc_MCPSetting();
                // Each step is checked against the SCREEN value in force; a step that would reach
                // or pass SCREEN stops the ramp.
                if (Verify_MCP_Setting(SETTING_MCP.NextStep) == true)
                {
                    if (Set_MCPVoltage(SETTING_MCP.NextStep))
                    {
                        this.tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        SETTING_MCP.ActualVal = SETTING_MCP.NextStep;
                        this.tb_SET_MCP.Text = SETTING_MCP.ActualVal.ToString();
                    }
                    else
                    {
                        SETTING_MCP.Active = false;
                        SETTING_MCP.GoalVal = SETTING_MCP.ActualVal;
                        SetMCP_Voltage_Timer.IsEnabled = false;
                        Writelogger(logtype.Error, "MCP Ramp up/down: error USB out");
                    }

                }
                else
                {
                    SETTING_MCP.Active = false;
                    SETTING_MCP.GoalVal = SETTING_MCP.ActualVal;
                    SETTING_MCP.NextStep = SETTING_MCP.ActualVal;
                    SetMCP_Voltage_Timer.IsEnabled = false;
                    Writelogger(logtype.Error, "MCP Ramp up/down: error USB out");
                }

            }
            else
            {
                // Brown marks a running MCP ramp between steps.
                tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Brown);
                tb_SET_MCP.Text = SETTING_MCP.GoalVal.ToString();
            }


            // Ends the ramp on the tick the goal is reached, or at once after a stop or an abort.
            if (SETTING_MCP.GoalVal == SETTING_MCP.ActualVal)
            {
                this.tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                this.tb_SET_MCP.Text = SETTING_MCP.ActualVal.ToString();
                SETTING_MCP.Active = false;
                SetMCP_Voltage_Timer.IsEnabled = false;
            }

        }


        /// <summary>
        /// Clicking the box during a ramp sets the goal to the value in force; the next tick's
        /// finish check stops the timer.
        /// </summary>
        private void tb_SET_SCREEN_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.SETTING_SCREEN.Active == true)
            {
                SETTING_SCREEN.GoalVal = SETTING_SCREEN.ActualVal;
                Writelogger(logtype.Info, "Ramping up/down of SCREEN voltage aborted !");
            }
        }

        /// <summary>
        /// Same abort as a single click, with the value in force written to the log.
        /// </summary>
        private void tb_SET_SCREEN_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.SETTING_SCREEN.Active == true)
            {
                SETTING_SCREEN.GoalVal = SETTING_SCREEN.ActualVal;
                Writelogger(logtype.Info, "Ramping up/down of SCREEN voltage aborted ! Current SCREEN Setting: " + SETTING_SCREEN.ActualVal.ToString() + " V");
            }
        }

        private void btn_StartHK_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }

        /// <summary>
        /// USB_HkTimer stands for the pair, since StartHk starts and stops both timers together.
        /// </summary>
        private void btn_StartHK_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.USB_HkTimer.IsEnabled == true)
            {
                StartHk(false);
            }
            else
            {
                StartHk(true);
            }
        }

        /// <summary>
        /// Same toggle as btn_AllOn_Click, from the PSU panel.
        /// </summary>
        private void btn_AllOn_PSU_Panel_Click(object sender, RoutedEventArgs e)
        {
            if ((string)this.btn_AllOn.Content == "All On")
            {
                this.PSU_All_On();
            }
            else
            {
                this.PSU_All_Off();
            }
        }

        /// <summary>
        /// Double-clicking during an MCP ramp aborts it the same way as for SCREEN.
        /// </summary>
        private void tb_SET_MCP_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.SETTING_MCP.Active == true)
            {
                SETTING_MCP.GoalVal = SETTING_MCP.ActualVal;
                Writelogger(logtype.Info, "Ramping up/down of MCP voltage aborted ! Current MCP Setting: " + SETTING_MCP.ActualVal.ToString() + " V");
            }
        }

        /// <summary>
        /// Leaving the box verifies the typed text and then restores the current value, so nothing
        /// typed takes effect without Enter.
        /// </summary>
        private void tb_SET_MCP_LostFocus(object sender, RoutedEventArgs e)
        {
            tb_SET_MCP_Validate(this);
            tb_SET_MCP.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            tb_SET_MCP.Text = SETTING_MCP.ActualVal.ToString();
        }



        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {

        }

        private void textBox1_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Enter writes the typed volts straight to output channel 1, bypassing calibration, range
        /// checks and SETTING_MCP, so the ramp and ordering checks do not see this value.
        /// </summary>
        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {

                    dt9812_D1.WriteAnalogValueASVolts(1,float.Parse(this.textBox1.Text));
                    textBox1.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

                }
                catch (Exception ee)
                {
                    Writelogger(logtype.Error, "Error Writing Analog Output Value" + textBox1.Text + "    " + ee.Message);
                }
            }
        }
        /// <summary>
        /// Appends the assembly version to S_Version. WPF raises Loaded after Initialized, so the
        /// log started in Window_Initialized already holds the header without the version.
        /// </summary>
        private void Mainwindow_Loaded(object sender, RoutedEventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string S_Version_Software = version.ToString();
            S_Version = S_Version + S_Version_Software;
        }

        /// <summary>
        /// Same as textBox1_KeyDown, for output channel 0, bypassing SETTING_SCREEN.
        /// </summary>
        private void textBox2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {

                    dt9812_D1.WriteAnalogValueASVolts(0, float.Parse(this.textBox2.Text));
                    textBox2.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

                }
                catch (Exception ee)
                {
                    Writelogger(logtype.Error, "Error Writing Analog Output Value" + textBox2.Text + "    " + ee.Message);
                }
            }
        }

        /// <summary>
        /// Opens or closes the remote link and starts or stops its polling.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            this.Com0Com_Toggle_ComPort();
        }

        /// <summary>
        /// Sends a fixed test line on the remote port. Nothing is sent before the port has been
        /// opened once.
        /// </summary>
        private void button3_Click_2(object sender, RoutedEventArgs e)
        {
            if (this.Valsavel != null && this.Valsavel.ValsavelserialPortWrapper != null)
            {
                string Stxmit = "Hallo" + "\r";
                this.Valsavel.ValsavelserialPortWrapper.SerialPortWrite(Stxmit);
            }
            else
            {
                Writelogger(logtype.Error, "Com0Com Serialport not initialzed");
            }
        }
    }
}
