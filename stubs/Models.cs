/*
 * Stand-in for the maker's transport library, which can't be had: a sensor's address and its
 * readings. Temperatures are kept in °C and given in °F while Reading.CelsiusUnits is false; a
 * vibrating wire gives its frequency while Reading.FreqUnits is true, else digits (frequency
 * squared over 1000).
 */
namespace TransportReadWrite.Models
{
    public class Address
    {
        public Address(byte sensor)
        {
            Sensor = sensor;
        }

        public byte Sensor { get; }
    }

    /// <summary>The sensors counted on a network, as ITempSensorNetwork names it.</summary>
    public class SensorList { }

    public abstract class Reading
    {
        protected Reading(int channel)
        {
            Channel = channel;
        }

        public static bool CelsiusUnits { get; set; } = true;
        public static bool FreqUnits { get; set; } = true;
        public int Channel { get; }
    }

    /// <summary>The four values a sensor sends for a channel, before its type gives them meaning.</summary>
    public class GenericReading : Reading
    {
        public GenericReading(int channel, float val1, float val2, float val3, float val4) : base(channel)
        {
            FloatVal1 = val1;
            FloatVal2 = val2;
            FloatVal3 = val3;
            FloatVal4 = val4;
        }

        public float FloatVal1 { get; }
        public float FloatVal2 { get; }
        public float FloatVal3 { get; }
        public float FloatVal4 { get; }
    }

    /// <summary>A reading with a temperature, the base of the typed readings.</summary>
    public class TempReading : Reading
    {
        private readonly float _celsius;

        public TempReading(int channel, float temperature) : base(channel)
        {
            _celsius = temperature;
        }

        public float Temperature { get { return CelsiusUnits ? _celsius : _celsius * 9 / 5 + 32; } }
    }

    public class ThermReading : TempReading
    {
        public ThermReading(int channel, float temperature) : base(channel, temperature) { }
    }

    /// <summary>A MEMS tilt sensor's three axis angles and its temperature.</summary>
    public class MemsReading : TempReading
    {
        public MemsReading(int channel, float axisA, float axisB, float axisC, float temperature) : base(channel, temperature)
        {
            AxisA = axisA;
            AxisB = axisB;
            AxisC = axisC;
        }

        public float AxisA { get; }
        public float AxisB { get; }
        public float AxisC { get; }
    }

    public class VibWireReading : TempReading
    {
        private readonly float _frequency;

        public VibWireReading(int channel, float frequency, float temperature) : base(channel, temperature)
        {
            _frequency = frequency;
        }

        public float FreqOrDigits { get { return FreqUnits ? _frequency : _frequency * _frequency / 1000; } }
    }
}
