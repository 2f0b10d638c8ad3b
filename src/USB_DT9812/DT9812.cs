/*
 * Wraps one OpenLayers data-acquisition device and its analog input, analog output, digital output
 * and counter/timer subsystems behind methods that log failures and return true or false. A caller
 * picks the board with SetUSBDevice, then picks each subsystem by index, and only then configures
 * or uses it, since every later method works on the subsystem fields those selection calls fill
 * in. Continuous analog input runs on a queue of buffers built by AnIN_Continuous. Each filled
 * buffer raises HandleBufferDone, which puts it back in the queue while ContinuousReadout is true
 * and stores the mean voltage of each channel in status.An_IN. Stopping the system or switching to
 * another analog input subsystem clears the handler flag, so the next subsystem gets its event
 * handlers attached exactly once.
 */
using System;
using System.Collections.Generic;
using OpenLayers.Base;
using NLog;

namespace USB_DT9812
{
    public class DT9812
    {
        public bool B_AnalogIn_Handlers_Initialized = false;
        /// <summary>
        /// Set by SetUSBDevice. Every subsystem selection method reads its subsystem from this
        /// device, so the device has to be chosen first.
        /// </summary>
        public Device device;
        public AnalogInputSubsystem ainSS = null;
        private AnalogOutputSubsystem aoutSS = null;
        public DigitalOutputSubsystem doutSS = null;
        public CounterTimerSubsystem ctSS = null;
        /// <summary>
        /// Allocated by AnIN_Continuous with numberOfBuffers entries and walked again by
        /// Start_Analog_Readout before each restart.
        /// </summary>
        public OlBuffer[] daqBuffers;

        /// <summary>
        /// Shared result record. HandleBufferDone overwrites An_IN with the latest per-channel
        /// averages after every filled buffer.
        /// </summary>
        public TStatus status  = new TStatus();

        Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// While true, HandleBufferDone puts each filled buffer back in the queue so acquisition
        /// keeps going. When false, a filled buffer is not requeued.
        /// </summary>
        public bool ContinuousReadout = true;
        /// <summary>
        /// Counts buffers that arrived with samples. It is reset by AnIN_Continuous and by
        /// Start_Analog_Readout.
        /// </summary>
        public int BuffersCompleted;
        /// <summary>
        /// Stays 0 until AnIN_Continuous sets it to 8. This keeps Start_Analog_Readout's loop over
        /// daqBuffers from running before that array exists.
        /// </summary>
        public int numberOfBuffers=0;
        /// <summary>
        /// Returns true when there is nothing to stop, meaning no counter/timer subsystem or one
        /// that is not running. Returns false only when Abort throws an OlException, which is
        /// logged.
        /// </summary>
        public Boolean Stop_Timer_Counter()
        {
            if(ctSS != null)
            {
                if (ctSS.State == SubsystemState.Running)
                {
                    try
                    {
                        ctSS.Abort();
                        logger.Info("ctSS stopped!");
                        return true;
                    }
                    catch (OlException Oax)
                    {
                        logger.Error("during stopping ctSS: " + Oax);
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Turns a physical value into an output voltage as (value - offset) / factor before
        /// writing it. For example, value 100, offset 10 and factor 45 give 2 V. Only OlException
        /// is caught, so SetAnalogOutSubsystem must have set aoutSS first.
        /// </summary>
        public bool WriteAnalogValConvert_OLD(int channel, double value, double factor, double offset ,string unit)
        {
            try
            {
                double conval = (value - offset) / factor;
                aoutSS.SetSingleValueAsVolts(channel, conval);
                logger.Info("Analog Value written:" + String.Format("{0:0.000}", conval) + " ->  " + Convert.ToString(value) + unit);
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the voltage unchanged and logs it with two decimals. As with the converting
        /// write, aoutSS has to be selected beforehand because a null subsystem is not caught here.
        /// </summary>
        public bool WriteAnalogValueASVolts(int channel, double value)
        {
            try
            {
                aoutSS.SetSingleValueAsVolts(channel, value);
                logger.Info("Analog Value written:" + String.Format("{0:0.00}", value));
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
        }
        /// <summary>
        /// Applies the data flow mode and calls Config so the output settings take effect. Returns
        /// false when no output subsystem is selected or when the driver rejects the configuration.
        /// </summary>
        public bool InitAnalogOutSubSystem( DataFlow Flow)
        {
            if (aoutSS != null)
            {
                try
                {
                    aoutSS.DataFlow = Flow;
                    aoutSS.Config();
                    logger.Info("Analog Output Subsystem Initialized");
                    return (true);
                }
                catch (OlException olx)
                {
                    logger.Error(olx.Message);
                    return (false);
                }

            }
            else
            {
                logger.Error("ainss is null !?");
                return false;
            }
        }

        /// <summary>
        /// Event handlers are attached only once per device. The flag stops repeated calls from
        /// adding the same handlers again, which would make every event fire more than once.
        /// Stop_System resets the flag when the device is disposed, and SetAnalogInSubsystem when
        /// it selects another subsystem.
        /// </summary>
        public bool InitAnalogInSubSystem(DataFlow Flow)// DataFlow.Continuous DataFlow.SingleValue
        {
            if (ainSS != null)
            {
                try
                {
                    if (!B_AnalogIn_Handlers_Initialized)
                    {
                        //only Synchronous mode
                        ainSS.SynchronousBufferDone = true;

                        // hook in the event handlers 
                        ainSS.DriverRunTimeErrorEvent += new DriverRunTimeErrorEventHandler(this.HandleDriverRunTimeErrorEvent);
                        ainSS.BufferDoneEvent += new BufferDoneHandler(this.HandleBufferDone);
                        ainSS.QueueDoneEvent += new QueueDoneHandler(this.HandleQueueDone);
                        ainSS.QueueStoppedEvent += new QueueStoppedHandler(this.HandleQueueStopped);

                        B_AnalogIn_Handlers_Initialized = true;
                    }
                    else
                    {
                        logger.Info("ainss Handlers are already set !");
                    }

                    // This frequency only lasts in single-value mode. In continuous mode
                    // AnIN_Continuous overwrites it with clockfreq, and both default to 5000.
                    ainSS.Clock.Frequency = AIn_Default_Frequency;
                    ainSS.DataFlow = Flow;
                    // Continuous mode hands the whole setup, Config included, to AnIN_Continuous.
                    // Any other flow only needs Config.
                    if (Flow == DataFlow.Continuous)
                    {
                        if (this.AnIN_Continuous() == false)
                        {
                            return (false);
                        }
                    }
                    else
                    {
                        ainSS.Config();
                    }
                    
                    logger.Info("Analog Subsystem Initialized");
                    return (true);
                }
                catch (OlException olx)
                {
                    logger.Error(olx.Message);
                    return (false);
                }
            }
            else
            {
                logger.Error("ainss is null !?");
                return false;
            }
        }
        /// <summary>
        /// Attached by InitAnalogInSubSystem. Like the queue-done handler, it only logs the event
        /// together with the event's time of day in the "T" format.
        /// </summary>
        private void HandleQueueStopped(object sender, GeneralEventArgs eventData)
        {
            string eventMessage = string.Format(
            "Queue Stopped received on subsystem {0} element {1} at time {2}",
            eventData.Subsystem, eventData.Subsystem.Element, eventData.DateTime.ToString("T"));
            logger.Info(eventMessage);
        }

        private void HandleQueueDone(object sender, GeneralEventArgs eventData)
        {
            string eventMessage = string.Format(
            "Queue Done received on {0} element {1} at time {2}",
            eventData.Subsystem, eventData.Subsystem.Element, eventData.DateTime.ToString("T"));
            logger.Info(eventMessage);

        }

        /// <summary>
        /// Driver errors raised during acquisition are only logged. The subsystem state is not
        /// changed here.
        /// </summary>
        public void HandleDriverRunTimeErrorEvent(object sender, DriverRunTimeErrorEventArgs eventData)
        {
            // Display Driver Runtime error information
            // in application specified fashion.
            string eventMessage = string.Format(
            "Error: {0} Occured on subsystem {1} element {2} at time {3}",
            eventData.Message, eventData.Subsystem, eventData.Subsystem.Element,
            eventData.DateTime.ToString("T"));
            logger.Error(eventMessage);
        }
       

        private void GetDeviceInfoAnOut()
        {
            SupportedChannelList scl = aoutSS.SupportedChannels;
            
            bool b_SupportsBuffering = aoutSS.SupportsBuffering;
        }
        private void GetDeviceInfoAnIn()
        {
            SupportedChannelList scl = ainSS.SupportedChannels;
            SupportedVoltageRangeList vlr = ainSS.SupportedVoltageRanges;

            bool b_SupportsBuffering = ainSS.SupportsBuffering;
        }


        /// <summary>
        /// Stops any running analog input, then takes the subsystem with the given index from the
        /// current device.
        /// </summary>
        public Boolean SetAnalogInSubsystem(int int_Subsystem)
        {
            try
            {
                // The result is ignored. On the first call ainSS is null and this returns false,
                // yet the selection still goes ahead.
                this.Stop_Analog_Readout();
                // If the index does not exist on the device, or no device is set, the call ends in
                // a catch block and returns false. In that case ainSS and the handler flag keep
                // their old values.
                AnalogInputSubsystem newSS = device.AnalogInputSubsystem(int_Subsystem);
                // Another subsystem has none of the event handlers yet.
                if (newSS != ainSS)
                {
                    B_AnalogIn_Handlers_Initialized = false;
                }
                ainSS = newSS;
                logger.Info("Set Analog Input Subsystem:" + Convert.ToString(int_Subsystem) + "Success!");

                this.GetDeviceInfoAnIn();

                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Nothing is stopped or reset before the output subsystem is replaced. A missing device or
        /// a bad index returns false.
        /// </summary>
        public Boolean SetAnalogOutSubsystem(int int_Subsystem)
        {
            try
            {
                aoutSS = device.AnalogOutputSubsystem(int_Subsystem);
                logger.Info("Set Analog Output Subsystem:" + Convert.ToString(int_Subsystem) + "Success!");
                this.GetDeviceInfoAnOut();
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;

            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }


        public Boolean SetUSBDevice(string str_brd)
        {
            try
            {
                if (device != null)
                {
                    // The old device stays selected when it can't be stopped.
                    if (Stop_System() == false)
                    {
                        return false;
                    }
                }
                // Stop_System has disposed the previous device, but ainSS, aoutSS, doutSS and ctSS
                // still point to that device's subsystems. Each subsystem therefore has to be
                // selected again after a device change.
                device = deviceMgr.GetDevice(str_brd);
                logger.Info("Set USB Device:" + str_brd + " Success!");
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }

        public Boolean SetDigIOSubsystem(int int_Subsystem)
        {
            try
            {
                // With no device set, this throws a NullReferenceException. The general handler
                // catches it and logs the whole exception, not just its message.
                doutSS = device.DigitalOutputSubsystem(int_Subsystem);
                logger.Info("Set Digital IO Subsystem: " + Convert.ToString(int_Subsystem) + "-  Success!");

                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error<Exception>(ex);
                return false;
            }
        }

        /// <summary>
        /// Only selects the subsystem. SetTimerSettings then configures it and Start_Timer_Counter
        /// runs it.
        /// </summary>
        public Boolean SetCtrSubsystem(int int_Subsystem)
        {
            try
            {
                ctSS = device.CounterTimerSubsystem(int_Subsystem);
                logger.Info("Set Digital Subsystem:" + Convert.ToString(int_Subsystem) + "Success!");
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the counter/timer with whatever configuration was last applied. The logged
        /// frequency is read back from the subsystem clock.
        /// </summary>
        public Boolean Start_Timer_Counter()
        {
            try
            {
                if (ctSS != null)
                {
                    ctSS.Start();
                    logger.Info("Sucess: Clock Out: " + ctSS.Clock.Frequency.ToString() + " Hz");
                    return (true);
                }
                else
                {
                    logger.Error("Counter Timer device null");
                    return (false);
                }
            }
            catch (OlException ex)
            {
                logger.Error(ex.Message);
                return (false);
            }
        }

        /// <summary>
        /// Builds the whole continuous setup on ainSS and then calls Config: every supported
        /// channel single-ended at gain 1, the first reported voltage range, a new set of buffers
        /// and software triggering. A null ainSS ends in the general catch and returns false.
        /// </summary>
        public bool AnIN_Continuous()
        {
            // Analog In Subsysten
            try
            {
                // A running acquisition is aborted first, because its channel list and buffer
                // queue are rebuilt below.
                if (ainSS.State == SubsystemState.Running)
                {
                    ainSS.Abort();
                }

                // This program works with Synchronous mode so all Data is interpreted as Volts
                // Sychronous mode uses the AnalogInputchannel.Gain property instead of the VoltageRange
                // Callback functions will receive double arrays with data in Voltage 
                ainSS.DataFlow = DataFlow.Continuous;

                // Set up the Channel List.This sets up the Subsystem to acquire the maximum amount of channels 
                // the subsystem is capable. 
                ainSS.ChannelType = ChannelType.SingleEnded;
                ainSS.VoltageRange = ainSS.SupportedVoltageRanges[0];

                //   number of buffers in queue = numberOfBuffers - 1;
                numberOfBuffers = 8;

                //clear channel list first
                ainSS.ChannelList.Clear();
                // The count starts over because the buffers created below are new.
                BuffersCompleted = 0;

                // flush any buffers  that might be left in the queue.
                ainSS.BufferQueue.FreeAllQueuedBuffers();
                // The channel list follows the device's channel numbering. HandleBufferDone relies
                // on this order when it splits interleaved samples into eight slots.
                for (int bdx = 0; bdx < ainSS.SupportedChannels.Count; ++bdx)
                {
                    ChannelListEntry itemEntry =
                    new ChannelListEntry(ainSS.SupportedChannels.GetChannelInfo(
                    SubsystemType.AnalogInput, bdx));
                    itemEntry.Gain = 1;
                    // this only adds the configuration state to the local list
                    // it does not load the subsystem's channel list
                    ainSS.ChannelList.Add(itemEntry);

                    // Thermocouple type K is set only on devices that can put temperature data
                    // into the stream.
                    if (ainSS.SupportsTemperatureDataInStream)
                    {
                        ainSS.SupportedChannels[bdx].ThermocoupleType = ThermocoupleType.K;
                    }
                }

                // set the clock frequency
                ainSS.Clock.Frequency = clockfreq;

                // create a number of buffers based on the data type and buffers
                // will then be queued to subsystem asynchronously.
                daqBuffers = new OlBuffer[numberOfBuffers];
                // With the defaults this queues 8 buffers of 512 samples each, which is 64 samples
                // per channel per buffer when eight channels are in the list.
                for (int bdx = 0; bdx < numberOfBuffers; ++bdx)
                {
                    // creating an OlBuffer automatically allocates the memory buffer and hooks
                    // it to the specified subsystem with the elements per packet value
                    daqBuffers[bdx] = new OlBuffer(i_samples_per_buffer, ainSS);
                    ainSS.BufferQueue.QueueBuffer(daqBuffers[bdx]);
                }

                //only Synchronous mode
                ainSS.SynchronousBufferDone = true;
                ainSS.AsynchronousStop = true;

                // setting up for software (i.e. manual) triggering       
                ainSS.Trigger.PreTriggerSource = TriggerType.Software;

                // Config loads all the settings above into the subsystem. Start_Analog_Readout
                // calls Start only after this has succeeded.
                ainSS.Config();
                logger.Info(" AnIN_Continuous_Post_Trigger: Settings applied !");

                return true;



            }
            catch (OlException Oax)
            {
                logger.Error(Oax.Message);
                return false;
            }

            catch (Exception e)
            {
                logger.Error(e.Message);
                return false;
            }
        }

    /// <summary>
    /// Applies every timer setting at once and then calls Config. When no counter/timer subsystem
    /// is selected, it returns false without touching anything.
    /// </summary>
    public bool SetTimerSettings(CounterMode countermode, GateType gatetype, DataFlow dataflow, ClockSource clocksource, Int16 pulsewidth, PulseType pulsetype, float clockfrequency)
        {
            if (ctSS == null)
            {
                logger.Error("No board selected !");
                return false;
            }
            else
            {
                try
                {
                    ctSS.CounterMode = countermode;
                    ctSS.GateType = gatetype;
                    ctSS.DataFlow = dataflow;
                    ctSS.Clock.Source = clocksource;
                    ctSS.Clock.Frequency = clockfrequency;
                    ctSS.PulseWidth = pulsewidth;
                    ctSS.PulseType = pulsetype;
                    ctSS.Config();

                    
                    logger.Info("Timer settings applied !");
                    return true;
                }
                catch (OlException olx)
                {
                    logger.Error(olx.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Performs the same write as WriteAnalogValueASVolts. The difference is that it checks for
        /// a missing output subsystem, catches every exception and logs nothing on success.
        /// </summary>
        public bool SetAnalog(int channel, double value)
        {
            if (aoutSS != null)
            {
                try
                {
                    aoutSS.SetSingleValueAsVolts(channel, value);
                    return true;
                }
                catch (OlException olx)
                {
                    logger.Error("USB DT9812 - " + olx.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    return false;
                }
            }
            else
            {
                logger.Error("aoutss is null !?");
                return false;
            }
        }

        /// <summary>
        /// Switches the digital output to single-value mode and runs Config on every call before
        /// writing, so no separate init step is needed.
        /// </summary>
        public Boolean WriteDigValue(int AValue)
        {

            if (doutSS != null)
            {
                try
                {
                    doutSS.DataFlow = DataFlow.SingleValue;
                    doutSS.Config();
                    // The integer goes out as one port value. A value of -1 is refused and returns
                    // false, but Config has already run by that point.
                    if (AValue != -1)
                    {
                        doutSS.SetSingleValue(AValue);
                        logger.Info("USB DT9812 - Digital output written: " + Convert.ToString(AValue));
                        return (true);
                    }
                    else
                    {
                        logger.Error("USB DT9812 - Digital output - Error for value: " + Convert.ToString(AValue));
                    }
                    return (false);


                }
                catch (OlException olx)
                {
                    logger.Error("USB DT9812 - " + olx.Message);
                    return (false);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    return (false);
                }
            }
            else
            {
                logger.Error("doutss is null !?");
                return (false);
            }
        }

      

        /// <summary>
        /// Called for each filled buffer. Samples arrive interleaved by channel, so a counter
        /// running from 0 to 7 adds each sample to its own channel's sum. Each sum is then divided
        /// by ValidSamples / 8 using integer division. With 512 valid samples, each channel
        /// collects 64 samples and its mean is its sum divided by 64.
        /// </summary>
        public void HandleBufferDone(object sender, BufferDoneEventArgs bufferDoneData)
        {
            try
            {
                OlBuffer bufferDone = bufferDoneData.OlBuffer;

                if (bufferDone.ValidSamples > 0)
                {
                    BuffersCompleted += 1;
                    Double[] ain_array = bufferDone.GetDataAsVolts();

                    if (ContinuousReadout)
                    {
                        // The buffer goes back into the queue before the averages are computed, so
                        // readout continues while this handler finishes.
                        ainSS.BufferQueue.QueueBuffer(bufferDone);
                    }
                    int int_chn = 0;
                    double[] dbl_sum = new double[8];

                    for (int i = 0; i < bufferDone.ValidSamples; ++i)
                    {
                        dbl_sum[int_chn] += ain_array[i];
                        int_chn = int_chn + 1;
                        if (int_chn > 7)
                        {
                            int_chn = 0;
                        }
                    }
                    // Averages are written only for as many slots as the subsystem reports
                    // channels. If anything in this handler throws, the error is logged and the
                    // later slots keep their previous values.
                    for (int bdx = 0; bdx < ainSS.SupportedChannels.Count; ++bdx)
                    {
                        status.An_IN[bdx] = dbl_sum[bdx] / (bufferDone.ValidSamples / 8);
                        

                    }

                }
            }
            catch (Exception Ex)
            {
                logger.Error(Ex.Message);
            }
        }
        /// <summary>
        /// Aborts and then stops an acquisition that is running or done. Returns true when nothing
        /// is running, and false when no subsystem is selected or the driver throws.
        /// </summary>
        public bool Stop_Analog_Readout()
        {
            if (ainSS != null)
            {
                if ((ainSS.State == SubsystemState.Running) | (ainSS.State == SubsystemState.Done))
                {
                    try
                    {
                        ainSS.Abort();
                        ainSS.Stop();
                        return (true);
                    }
                    catch (OlException olx)
                    {
                        logger.Error(olx.Message);
                        return (false);
                    }
                }
                else
                {
                    logger.Info("aniSS is not running ");
                    return true;
                }
            }
            else
            {
                logger.Info("aniSS is null");
                return false;
            }
        }

        /// <summary>
        /// Restarts continuous input. A running or finished acquisition is stopped and valid
        /// buffers are requeued. AnIN_Continuous then rebuilds the channel list and buffer queue,
        /// and only then is Start called.
        /// </summary>
        public Boolean Start_Analog_Readout()
        {

            if (ainSS != null)
            {
                try
                {

                    if ((ainSS.State == SubsystemState.Running) | (ainSS.State == SubsystemState.Done))
                    {
                        ainSS.Stop();
                    }


                    BuffersCompleted = 0;

                    // On the first call numberOfBuffers is still 0, so this loop does not touch
                    // daqBuffers, which is still null at that point.
                    for (int bdx = 0; bdx < numberOfBuffers; ++bdx)
                    {
                        if ((daqBuffers[bdx].State == OlBuffer.BufferState.IsValid) | (daqBuffers[bdx].State == OlBuffer.BufferState.BufferChainedToNext))
                        {
                            ainSS.BufferQueue.QueueBuffer(daqBuffers[bdx]);
                        }
                    }


                    if (this.AnIN_Continuous() == false)
                    {
                        return (false);
                    }

                    ainSS.Start();
                    logger.Info("Continuous analog input acquisition started");
                    return (true);
                }
                catch (OlException olx)
                {
                    logger.Error(olx.Message);
                    return (false);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    return (false);
                }
            }
            else
            {
                logger.Error("Analog Subsystem not present");
                return false;
            }
        }

      

        /// <summary>
        /// Aborts a running analog input, resets the counter/timer and disposes the device. It then
        /// clears the handler flag so the next analog input subsystem gets its handlers attached.
        /// If the abort fails, it returns false before anything is disposed, and SetUSBDevice keeps
        /// the old device.
        /// </summary>
        private Boolean Stop_System()
        {
            try
            {
                if ((ainSS != null) && (ainSS.State == SubsystemState.Running))
                {
                    try
                    {
                        ainSS.Abort();
                    }
                    catch (OlException ex)
                    {
                        logger.Error("during stopping ainSS: " + ex);
                        return false;
                    }
                }
                if (ctSS != null)
                {
                    ctSS.Reset();
                }
                if (device != null)
                {
                    device.Dispose();
                }

                B_AnalogIn_Handlers_Initialized = false;
                logger.Info("USB subsystem and device has been stopped");
                return true;
            }
            catch (OlException olx)
            {
                logger.Error(olx.Message);
                return (false);
            }
        }

        /// <summary>
        /// All setup lives in the field initializers, including the DeviceMgr obtained when the
        /// object is built.
        /// </summary>
        public DT9812()
        {
        }

        /// <summary>
        /// Value record shared through the status field. In this class only An_IN is written, with
        /// one mean voltage per channel slot.
        /// </summary>
        public class TStatus
        {
            public double V33;
            public double V25;
            public double VDDCLK;
            public double VPIX_25;
            public double VPIX_33;
            public double VDD;
            public double I_VDD_CLK;
            public double I_VPIX_25;
            public double I_VPIX_33;
            public double I_VDD;
        
            public double[] An_IN;
            /// <summary>
            /// Eight slots, matching the eight-way split in HandleBufferDone.
            /// </summary>
            public TStatus() { An_IN = new double[8]; }
        }


        /// <summary>
        /// Obtained once per instance. SetUSBDevice looks boards up by name through it.
        /// </summary>
        public DeviceMgr deviceMgr = DeviceMgr.Get();
        /// <summary>
        /// Clock frequency set by InitAnalogInSubSystem before the data flow is chosen.
        /// </summary>
        public int AIn_Default_Frequency = 5000;
        public int AIn_NoofBuffers = 5;
        /// <summary>
        /// Clock frequency that AnIN_Continuous applies for continuous acquisition.
        /// </summary>
        public float clockfreq = 5000;
        /// <summary>
        /// Samples per OlBuffer, counted across all channels in the list rather than per channel.
        /// </summary>
        public int i_samples_per_buffer = 512;
    }
}
