// Stand-in for OpenHardwareMonitorLib, which reads the machine's hardware sensors through drivers
// (a device library; not served here). Only the members PerformanceMonitor calls. This plain
// stand-in finds no sensor hardware: Computer.Hardware stays empty, so the system CPU, RAM and GPU
// loads read as 0 in the snapshots.
namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Mainboard, SuperIO, CPU, RAM, GpuNvidia, GpuAti, TBalancer, Heatmaster, HDD
    }

    public enum SensorType
    {
        Voltage, Clock, Temperature, Load, Fan, Flow, Control, Level, Factor, Power, Data, SmallData
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }

        public IHardware[] Hardware { get; private set; } = new IHardware[0];

        public void Open() { }

        public void Close() { }
    }
}
