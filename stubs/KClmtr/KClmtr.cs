// Stand-in for the KClmtr library, the Klein K10's .NET driver, which no registry serves: only the
// members that src/ calls. Its K10 is a plain device stand-in: while PROBE_LIGHT is set, a K10 sits
// on the port asked for and each measurement gives the next reading; with it unset there is none.
using Stubs;

namespace KClmtr
{
    public class Measurement
    {
        public double x;
        public double y;
        public double l;
        public int errorcode;
        public string errorstring;
    }

    public class KClmtrClass
    {
        private bool open;

        public int KPort { get; set; }

        public bool isPortOpen
        {
            get { return open; }
        }

        /// <summary>Opens the port KPort, when a K10 is on it.</summary>
        public void KHookUp()
        {
            open = ProbeLight.Attached;
        }

        public void ClosePort(bool discard)
        {
            open = false;
        }

        /// <summary>The ports with a K10 on them, as "COM&lt;n&gt;" separated by spaces.</summary>
        public string getAvailablePortsList()
        {
            return ProbeLight.Attached ? "COM" + KPort : "";
        }

        public Measurement getNextMeasurement()
        {
            Measurement measure = new Measurement();
            if (!ProbeLight.Attached)
            {
                measure.errorcode = 1;
                measure.errorstring = "No K10 answers on COM" + KPort;
                return measure;
            }
            float[] light = ProbeLight.Next();
            measure.x = light[0];
            measure.y = light[1];
            measure.l = light[2];
            return measure;
        }
    }
}
