// Stand-in for System.Management (WMI), whose GetInstances Mono does not implement: only the members
// that src/ calls. It lists the Win32_SerialPort instances that the setting WIN32_SERIALPORT names,
// as "Caption=DeviceID" entries separated by ';', for example "PR Instrument (COM5)=/tmp/pr650".
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string caption, string deviceId)
        {
            properties["Caption"] = caption;
            properties["DeviceID"] = deviceId;
        }

        public object GetPropertyValue(string propertyName)
        {
            // An unknown property name throws KeyNotFoundException here, where WMI throws
            // ManagementException.
            return properties[propertyName];
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        /// <summary>
        /// Empty here, while the real collection releases the WMI objects it holds.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementObject>.Enumerator objects;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator objects)
            {
                this.objects = objects;
            }

            public ManagementObject Current
            {
                get { return objects.Current; }
            }

            public bool MoveNext()
            {
                return objects.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> ports = new List<ManagementObject>();
            string setting = Environment.GetEnvironmentVariable("WIN32_SERIALPORT");
            // Any class other than Win32_SerialPort gives no instances here, where WMI would query
            // that class.
            if ("Win32_SerialPort" == path && !string.IsNullOrEmpty(setting))
            {
                foreach (string port in setting.Split(';'))
                {
                    string[] fields = port.Split('=');
                    ports.Add(new ManagementObject(fields[0], fields[1]));
                }
            }
            return new ManagementObjectCollection(ports);
        }

        public void Dispose()
        {
        }
    }
}
