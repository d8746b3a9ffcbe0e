/*
 * Runs one probe driver by reflection for a hand test. The class named by the first argument is
 * looked up in the assembly that defines IProbe, and its first public constructor is fed the next
 * arguments. Any arguments left after those become up to three offsets. The probe is then polled
 * for a connection, initialised, calibrated and read. Each of those calls goes through Show, which
 * prints the result or the exception's message instead of letting the exception end the run. Close
 * comes last, and an exception outside Show, such as one from an unknown class name, ends the
 * program before it.
 */
using System;
using System.Globalization;
using System.Reflection;
using SysaRia;
using SysaRia.Properties;

namespace Example
{
    /// <summary>
    /// Runs one probe once: Example.exe PROBE [PORT] [BAUD] AVERAGE [X3 Y3 Y], with the arguments
    /// that the probe class's constructor takes, then the optional x3, y3, Y offsets.
    /// </summary>
    public static class Program
    {
        private const int CONNECT_TRIES = 3;

        public static void Main(string[] args)
        {
            ConstructorInfo constructor = typeof(IProbe).Assembly.GetType("SysaRia." + args[0]).GetConstructors()[0];
            ParameterInfo[] parameters = constructor.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Convert.ChangeType parses each argument into its parameter's type with the
                // invariant culture, so a decimal point is always '.'; too few arguments throw
                // IndexOutOfRangeException.
                values[i] = Convert.ChangeType(args[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture);
            }
            IProbe probe = (IProbe)constructor.Invoke(values);

            int[] offsets = new int[3];
            // Offsets start right after the constructor's arguments, and any not given stay 0.
            // With a one-int constructor, "Example.exe EyeOne 2 1 2 3" gives the constructor 2 and
            // the offsets 1, 2, 3; arguments past the third offset are ignored.
            for (int i = 0; i < 3 && parameters.Length + 1 + i < args.Length; i++)
            {
                offsets[i] = int.Parse(args[parameters.Length + 1 + i]);
            }
            probe.setOffset(offsets[0], offsets[1], offsets[2]);

            // Several probes connect on the second call; DummyProbe never reports a connection.
            bool connected = false;
            // The loop stops at the first true, so isConnected is called at most three times.
            for (int i = 0; i < CONNECT_TRIES && !connected; i++)
            {
                connected = probe.isConnected();
            }
            Console.WriteLine(connected ? "connected" : "not connected");

            Show("calibrate message", () => probe.getMessageString(Resources.GET_MESSAGE_CALIBRATE));
            // Show returns false when the call throws, so an init that throws also counts as
            // failed and prints the init error message.
            if (!(bool)Show("init", () => probe.init()))
            {
                Show("init error", () => probe.getMessageString(Resources.GET_MESSAGE_INITERROR));
            }
            if (!(bool)Show("calibrate", () => probe.calibrate()))
            {
                Show("calibrate error", () => probe.getMessageString(Resources.GET_MESSAGE_CALIBRATERROR));
            }
            Show("isButtonPushed", () => probe.isButtonPushed());
            Show("read", () =>
            {
                CIExyY xyY = new CIExyY();
                int status = probe.read(ref xyY);
                // The invariant culture keeps '.' as the decimal point whatever the machine's
                // locale.
                return string.Format(CultureInfo.InvariantCulture, "status {0}, x {1}, y {2}, Y {3}", status, xyY.x, xyY.y, xyY.Y);
            });
            Show("probe type message", () => probe.getMessageString(Resources.GET_MESSAGE_PROBE_TYPE));
            Show("getWait", () => probe.getWait());
            Show("getProbeType", () => probe.getProbeType());
            probe.Close();
        }

        /// <summary>
        /// Prints what a call returns, or the exception it throws; an empty message is not printed.
        /// </summary>
        private static object Show(string name, Func<object> call)
        {
            object result;
            try
            {
                result = call();
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: failed: {1}", name, e.Message);
                return false;
            }
            // A null result is not equal to "", so it is still printed, with an empty value.
            if (!"".Equals(result))
            {
                Console.WriteLine("{0}: {1}", name, result);
            }
            return result;
        }
    }
}
