// Stand-in for OpenLayers.Base, Data Translation's DT-Open Layers class library for their DT9812
// USB data-acquisition board. No package registry serves it and it drives a device, so this is a
// plain replacement that simulates one DT9812-10V board, with only the members the EGSE calls.
// Each analog input reads the volts last written to the analog output of the same number, and
// continuous input fills the queued buffers on a background thread at the clock rate.
using System;
using System.Collections.Generic;
using System.Threading;

namespace OpenLayers.Base
{
    public enum SubsystemType { AnalogInput, DigitalOutput }
    public enum SubsystemState { Initialized, Running, Done }
    public enum DataFlow { SingleValue, Continuous }
    public enum ChannelType { SingleEnded }
    public enum ThermocoupleType { K }
    public enum TriggerType { Software }
    public enum CounterMode { RateGenerator, OneShot, OneShotRepeat }
    public enum GateType { None }
    public enum ClockSource { Internal }
    public enum PulseType { HighToLow, LowToHigh }

    public delegate void BufferDoneHandler(object sender, BufferDoneEventArgs e);
    public delegate void QueueDoneHandler(object sender, GeneralEventArgs e);
    public delegate void QueueStoppedHandler(object sender, GeneralEventArgs e);
    public delegate void DriverRunTimeErrorEventHandler(object sender, DriverRunTimeErrorEventArgs e);

    public class OlException : Exception
    {
        public OlException(string message) : base(message) { }
    }

    public class GeneralEventArgs : EventArgs
    {
        public GeneralEventArgs(SubsystemBase subsystem)
        {
            Subsystem = subsystem;
            DateTime = DateTime.Now;
        }

        public SubsystemBase Subsystem { get; private set; }
        public DateTime DateTime { get; private set; }
    }

    public class BufferDoneEventArgs : GeneralEventArgs
    {
        public BufferDoneEventArgs(SubsystemBase subsystem, OlBuffer buffer) : base(subsystem)
        {
            OlBuffer = buffer;
        }

        public OlBuffer OlBuffer { get; private set; }
    }

    public class DriverRunTimeErrorEventArgs : GeneralEventArgs
    {
        public DriverRunTimeErrorEventArgs(SubsystemBase subsystem, string message) : base(subsystem)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Lists the one simulated board and opens it by name.
    /// </summary>
    public class DeviceMgr
    {
        private const string BoardName = "DT9812-10V(00)";
        private static readonly DeviceMgr instance = new DeviceMgr();

        public static DeviceMgr Get()
        {
            return instance;
        }

        public string[] GetDeviceNames()
        {
            return new string[] { BoardName };
        }

        public Device GetDevice(string name)
        {
            if (name != BoardName)
                throw new OlException("No device named " + name);
            return new Device();
        }
    }

    /// <summary>
    /// One analog input (8 channels), one analog output (2 channels), one 8-bit digital output and
    /// two counter/timers. A subsystem element is created once and handed out again on later calls.
    /// </summary>
    public class Device : IDisposable
    {
        private readonly double[] analogOutVolts = new double[2];
        private readonly Dictionary<string, SubsystemBase> subsystems = new Dictionary<string, SubsystemBase>();

        public AnalogInputSubsystem AnalogInputSubsystem(int element)
        {
            return Element(element, 1, () => new AnalogInputSubsystem(this, element));
        }

        public AnalogOutputSubsystem AnalogOutputSubsystem(int element)
        {
            return Element(element, 1, () => new AnalogOutputSubsystem(this, element));
        }

        public DigitalOutputSubsystem DigitalOutputSubsystem(int element)
        {
            return Element(element, 1, () => new DigitalOutputSubsystem(this, element));
        }

        public CounterTimerSubsystem CounterTimerSubsystem(int element)
        {
            return Element(element, 2, () => new CounterTimerSubsystem(this, element));
        }

        /// <summary>
        /// The type is ignored and 1 comes back for every subsystem type, while DT-Open Layers
        /// reports the board's own element count for the type asked.
        /// </summary>
        public int GetNumSubsystemElements(SubsystemType type)
        {
            return 1;
        }

        public void Dispose()
        {
            foreach (SubsystemBase subsystem in subsystems.Values)
                subsystem.Abort();
        }

        internal void WriteVolts(int channel, double volts)
        {
            analogOutVolts[channel] = volts;
        }

        /// <summary>
        /// An input channel without an output of the same number reads 0 V.
        /// </summary>
        internal double ReadVolts(int channel)
        {
            return channel < analogOutVolts.Length ? analogOutVolts[channel] : 0;
        }

        private T Element<T>(int element, int count, Func<T> create) where T : SubsystemBase
        {
            if (element < 0 || element >= count)
                throw new OlException(typeof(T).Name + " element " + element + " is not on this board");
            string key = typeof(T).Name + element;
            if (!subsystems.ContainsKey(key))
                subsystems[key] = create();
            return (T)subsystems[key];
        }
    }

    public class Clock
    {
        public double Frequency { get; set; }
        public double MaxFrequency { get; internal set; }
        public double BaseClockFrequency { get; internal set; }
        public ClockSource Source { get; set; }
    }

    public class Trigger
    {
        public TriggerType PreTriggerSource { get; set; }
    }

    public class Range
    {
        public double Low { get; set; }
        public double High { get; set; }
    }

    public class SupportedVoltageRangeList : List<Range> { }

    public class SupportedChannelInfo
    {
        public int PhysicalChannelNumber { get; internal set; }
        public ThermocoupleType ThermocoupleType { get; set; }
    }

    public class SupportedChannelList : List<SupportedChannelInfo>
    {
        internal SupportedChannelList(int channels)
        {
            for (int channel = 0; channel < channels; channel++)
                Add(new SupportedChannelInfo { PhysicalChannelNumber = channel });
        }

        public SupportedChannelInfo GetChannelInfo(SubsystemType type, int channel)
        {
            if (channel < 0 || channel >= Count)
                throw new OlException(type + " has no channel " + channel);
            return this[channel];
        }
    }

    public class ChannelListEntry
    {
        public ChannelListEntry(SupportedChannelInfo info)
        {
            PhysicalChannelNumber = info.PhysicalChannelNumber;
            Gain = 1;
        }

        public int PhysicalChannelNumber { get; private set; }
        public double Gain { get; set; }
    }

    public class ChannelList : List<ChannelListEntry> { }

    public class OlBuffer
    {
        public enum BufferState { Idle, Queued, IsValid, BufferChainedToNext }

        private readonly double[] volts;

        public OlBuffer(int samples, SubsystemBase subsystem)
        {
            volts = new double[samples];
        }

        public BufferState State { get; internal set; }
        public int ValidSamples { get; private set; }

        public double[] GetDataAsVolts()
        {
            double[] data = new double[ValidSamples];
            Array.Copy(volts, data, ValidSamples);
            return data;
        }

        internal int Size
        {
            get { return volts.Length; }
        }

        internal void Fill(Func<int, double> sample)
        {
            for (int i = 0; i < volts.Length; i++)
                volts[i] = sample(i);
            ValidSamples = volts.Length;
            State = BufferState.IsValid;
        }
    }

    /// <summary>
    /// Buffers waiting to be filled, in the order they were queued. The acquisition thread and the
    /// BufferDone handler use it at the same time, so every access is locked.
    /// </summary>
    public class BufferQueue
    {
        private readonly Queue<OlBuffer> queue = new Queue<OlBuffer>();

        public void QueueBuffer(OlBuffer buffer)
        {
            lock (queue)
            {
                buffer.State = OlBuffer.BufferState.Queued;
                queue.Enqueue(buffer);
            }
        }

        public void FreeAllQueuedBuffers()
        {
            lock (queue)
            {
                foreach (OlBuffer buffer in queue)
                    buffer.State = OlBuffer.BufferState.Idle;
                queue.Clear();
            }
        }

        internal OlBuffer Dequeue()
        {
            lock (queue)
            {
                return queue.Count > 0 ? queue.Dequeue() : null;
            }
        }
    }

    public abstract class SubsystemBase
    {
        protected SubsystemBase(Device device, int element, int channels, double maxFrequency)
        {
            Device = device;
            Element = element;
            SupportedChannels = new SupportedChannelList(channels);
            Clock = new Clock { MaxFrequency = maxFrequency, BaseClockFrequency = maxFrequency };
        }

        public int Element { get; private set; }
        public SubsystemState State { get; protected set; }
        public DataFlow DataFlow { get; set; }
        public Clock Clock { get; private set; }
        public SupportedChannelList SupportedChannels { get; private set; }
        public bool SupportsBuffering { get; protected set; }
        internal Device Device { get; private set; }

        /// <summary>
        /// Loads the settings into the board: a running subsystem can't be configured, and a
        /// continuous flow needs a clock the board can make.
        /// </summary>
        public virtual void Config()
        {
            if (State == SubsystemState.Running)
                throw new OlException(this + " is running and can't be configured");
            if (DataFlow == DataFlow.Continuous && (Clock.Frequency <= 0 || Clock.Frequency > Clock.MaxFrequency))
                throw new OlException(this + ": clock frequency " + Clock.Frequency + " Hz is out of range");
        }

        public virtual void Abort()
        {
            State = SubsystemState.Initialized;
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    public class AnalogInputSubsystem : SubsystemBase
    {
        private Thread worker;
        private volatile bool stopping;

        internal AnalogInputSubsystem(Device device, int element) : base(device, element, 8, 50000)
        {
            SupportsBuffering = true;
            SupportedVoltageRanges = new SupportedVoltageRangeList { new Range { Low = -10, High = 10 } };
            VoltageRange = SupportedVoltageRanges[0];
            ChannelList = new ChannelList();
            BufferQueue = new BufferQueue();
            Trigger = new Trigger();
        }

        public event BufferDoneHandler BufferDoneEvent;
        public event QueueDoneHandler QueueDoneEvent;
        public event QueueStoppedHandler QueueStoppedEvent;
        public event DriverRunTimeErrorEventHandler DriverRunTimeErrorEvent;

        public bool SynchronousBufferDone { get; set; }
        public bool AsynchronousStop { get; set; }
        public bool SupportsTemperatureDataInStream
        {
            get { return false; }
        }
        public double[] SupportedGains
        {
            get { return new double[] { 1, 2, 4, 8 }; }
        }
        public SupportedVoltageRangeList SupportedVoltageRanges { get; private set; }
        public Range VoltageRange { get; set; }
        public ChannelType ChannelType { get; set; }
        public ChannelList ChannelList { get; private set; }
        public BufferQueue BufferQueue { get; private set; }
        public Trigger Trigger { get; private set; }

        public double GetSingleValueAsVolts(int channel, double gain)
        {
            SupportedChannels.GetChannelInfo(SubsystemType.AnalogInput, channel);
            // Gain is ignored, and the result is the voltage last set on the analog output of the
            // same number, or 0 for channels 2 to 7. The real board samples the voltage on its
            // input pin.
            return Device.ReadVolts(channel);
        }

        public void Start()
        {
            if (State == SubsystemState.Running)
                throw new OlException(this + " is already running");
            if (DataFlow != DataFlow.Continuous || ChannelList.Count == 0)
                throw new OlException(this + " is not configured for continuous input");
            stopping = false;
            State = SubsystemState.Running;
            worker = new Thread(Acquire);
            worker.IsBackground = true;
            worker.Start();
        }

        public void Stop()
        {
            End();
        }

        public override void Abort()
        {
            End();
        }

        /// <summary>
        /// Ends a running or finished acquisition and waits for the acquisition thread.
        /// </summary>
        private void End()
        {
            if (State == SubsystemState.Initialized)
                return;
            stopping = true;
            if (worker != null && worker != Thread.CurrentThread)
                worker.Join();
            State = SubsystemState.Initialized;
            if (QueueStoppedEvent != null)
                QueueStoppedEvent(this, new GeneralEventArgs(this));
        }

        /// <summary>
        /// Takes one sample per channel-list entry per clock tick, interleaved in list order.
        /// </summary>
        private void Acquire()
        {
            int channels = ChannelList.Count;
            while (!stopping)
            {
                OlBuffer buffer = BufferQueue.Dequeue();
                if (buffer == null)
                {
                    State = SubsystemState.Done;
                    if (QueueDoneEvent != null)
                        QueueDoneEvent(this, new GeneralEventArgs(this));
                    return;
                }
                Thread.Sleep(Math.Max(1, (int)(1000.0 * buffer.Size / channels / Clock.Frequency)));
                if (stopping)
                    return;
                buffer.Fill(i => Device.ReadVolts(ChannelList[i % channels].PhysicalChannelNumber));
                if (BufferDoneEvent != null)
                    BufferDoneEvent(this, new BufferDoneEventArgs(this, buffer));
            }
        }
    }

    public class AnalogOutputSubsystem : SubsystemBase
    {
        internal AnalogOutputSubsystem(Device device, int element) : base(device, element, 2, 0)
        {
        }

        public void SetSingleValueAsVolts(int channel, double volts)
        {
            if (channel < 0 || channel >= SupportedChannels.Count)
                throw new OlException("No analog output channel " + channel);
            if (volts < -10 || volts > 10)
                throw new OlException(volts + " V is outside the output range of +/-10 V");
            Device.WriteVolts(channel, volts);
        }
    }

    public class DigitalOutputSubsystem : SubsystemBase
    {
        internal DigitalOutputSubsystem(Device device, int element) : base(device, element, 1, 0)
        {
        }

        public void SetSingleValue(int value)
        {
            // This method only checks the range and drives no port, unlike DT-Open Layers, which
            // writes the value to the digital output lines.
            if (value < 0 || value > 0xFF)
                throw new OlException(value + " does not fit the 8-bit port");
        }
    }

    public class CounterTimerSubsystem : SubsystemBase
    {
        internal CounterTimerSubsystem(Device device, int element) : base(device, element, 1, 12000000)
        {
        }

        public CounterMode CounterMode { get; set; }
        public GateType GateType { get; set; }
        public double PulseWidth { get; set; }
        public PulseType PulseType { get; set; }

        public void Start()
        {
            // This method only marks the subsystem as running and makes no pulses, unlike DT-Open
            // Layers, which starts the counter/timer on the board.
            State = SubsystemState.Running;
        }

        public void Reset()
        {
            State = SubsystemState.Initialized;
        }
    }
}
