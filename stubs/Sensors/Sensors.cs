// Stand-in for the HTC phone's G-sensor and light-sensor library, a device this
// machine lacks. At each call it reads "X Y Z LUMENS" (invariant culture) from
// the file that SENSORS_FILE names; unset or missing, every reading is 0.
using System;
using System.Globalization;
using System.IO;

namespace Sensors
{
    public struct GVector
    {
        public double X;
        public double Y;
        public double Z;
    }

    public struct HTCGSensorData
    {
    }

    public class HTCGSensor
    {
        public GVector GetGVector()
        {
            double[] r = SensorsFile.Read();
            GVector v = new GVector();
            v.X = r[0];
            v.Y = r[1];
            v.Z = r[2];
            return v;
        }

        public HTCGSensorData GetRawSensorData()
        {
            return new HTCGSensorData();
        }
    }

    public class HTCLightSensor : IDisposable
    {
        public double GetLumens()
        {
            return SensorsFile.Read()[3];
        }

        public void Dispose()
        {
        }
    }

    static class SensorsFile
    {
        public static double[] Read()
        {
            double[] r = new double[4];
            string path = Environment.GetEnvironmentVariable("SENSORS_FILE");
            if (path == null || !File.Exists(path))
                return r;
            string[] parts = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < r.Length && i < parts.Length; i++)
                r[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            return r;
        }
    }
}
