/*
 * Contract for a port-named sensor network: addressing a device, counting its sensors and reading
 * one sensor.
 */
using TransportReadWrite.Models;

namespace AddressableStrings.SensorCore
{
    public interface ITempSensorNetwork
    {
        string PortName { get; set; }
        void SetDeviceAddress(Address address);
        SensorList GetSensorCount();
        Reading GetSensorReading(Address address);
    }
}
