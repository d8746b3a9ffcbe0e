// Stand-in helper, shared by the C# device stand-ins in stubs/: the light in front of the probe,
// read from the environment variable PROBE_LIGHT as readings "x,y,Y" separated by ';'.
using System;
using System.Globalization;

namespace Stubs
{
    internal static class ProbeLight
    {
        private static string seen;
        private static int next;

        /// <summary>A probe is attached while PROBE_LIGHT is set.</summary>
        public static bool Attached
        {
            get { return null != Environment.GetEnvironmentVariable("PROBE_LIGHT"); }
        }

        /// <summary>The next reading as x, y, Y; after the last comes the first again.</summary>
        public static float[] Next()
        {
            string light = Environment.GetEnvironmentVariable("PROBE_LIGHT");
            if (light != seen)
            {
                seen = light;
                next = 0;
            }
            string[] readings = light.Split(';');
            string[] values = readings[next++ % readings.Length].Split(',');
            return Array.ConvertAll(values, v => float.Parse(v, CultureInfo.InvariantCulture));
        }
    }
}
