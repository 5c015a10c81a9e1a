/*
 * An immutable record of nine doubles, set once by the constructor and exposed only through
 * get-only properties, so a reading cannot change after it is built. Tc1 and Tc2 are stored as
 * given, like the rest.
 */
namespace DalleVex.Om.Acquisitions
{
    /// <summary>
    /// What a SysCheck microphone wrote after "Env" (temperature, pressure, humidity) and the reference values beside it.
    /// </summary>
    public class SysCheckEnvValues
    {
        /// <summary>
        /// The arguments map one to one, in order, onto the properties, with no range checks or
        /// conversion.
        /// </summary>
        public SysCheckEnvValues(double temp, double pressure, double humidity, double refLevel, double refTemp, double refPressure, double refFreq, double tc1, double tc2)
        {
            Temp = temp;
            Pressure = pressure;
            Humidity = humidity;
            RefLevel = refLevel;
            RefTemp = refTemp;
            RefPressure = refPressure;
            RefFreq = refFreq;
            Tc1 = tc1;
            Tc2 = tc2;
        }

        public double Temp { get; }

        public double Pressure { get; }

        public double Humidity { get; }

        public double RefLevel { get; }

        public double RefTemp { get; }

        public double RefPressure { get; }

        public double RefFreq { get; }

        public double Tc1 { get; }

        public double Tc2 { get; }
    }
}
