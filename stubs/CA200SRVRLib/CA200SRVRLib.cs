// Stand-in for CA200SRVRLib, the "CA200SRVR 1.0 Type Library" COM server of the Konica Minolta
// CA-210/310, which can't be had here: only the types and members that src/ calls. Its CA is a plain
// device stand-in: AutoConnect fails while PROBE_LIGHT is unset, each Measure takes the next reading,
// and the settings CA200_TYPE and CA200_PROBE_TYPENO give the CA's type name and the probe's model
// number (CA-210 and 2100 when unset).
using System;
using System.Runtime.InteropServices;
using Stubs;

namespace CA200SRVRLib
{
    public interface Ca200
    {
        void AutoConnect();
        Ca SingleCa { get; }
    }

    public interface IProbeInfo
    {
        int TypeNO { get; }
    }

    public class Ca200Class : Ca200
    {
        private Ca ca;

        public Ca SingleCa
        {
            get { return ca; }
        }

        public void AutoConnect()
        {
            if (!ProbeLight.Attached)
            {
                throw new COMException("No CA is connected.");
            }
            ca = new Ca();
        }
    }

    public class Memory
    {
    }

    public class Probe : IProbeInfo
    {
        public float Lv { get; internal set; }
        public float sx { get; internal set; }
        public float sy { get; internal set; }

        public int TypeNO
        {
            get { return int.Parse(Environment.GetEnvironmentVariable("CA200_PROBE_TYPENO") ?? "2100"); }
        }
    }

    public class Ca
    {
        private readonly Probe probe = new Probe();
        private readonly Memory memory = new Memory();

        public Probe SingleProbe
        {
            get { return probe; }
        }

        public Memory Memory
        {
            get { return memory; }
        }

        public float SyncMode { get; set; }
        public int AveragingMode { get; set; }
        public int DisplayDigits { get; set; }
        public int RemoteMode { get; set; }

        public string CAType
        {
            get
            {
                answer();
                return Environment.GetEnvironmentVariable("CA200_TYPE") ?? "CA-210";
            }
        }

        public void SetAnalogRange(float range1, float range2)
        {
            answer();
        }

        public void CalZero()
        {
            answer();
        }

        public void Measure(int mode)
        {
            answer();
            float[] light = ProbeLight.Next();
            probe.sx = light[0];
            probe.sy = light[1];
            probe.Lv = light[2];
        }

        /// <summary>A CA that is no longer attached answers with a COM error.</summary>
        private void answer()
        {
            if (!ProbeLight.Attached)
            {
                throw new COMException("The CA does not answer.");
            }
        }
    }
}
