// Stand-in for the Windows Mobile GPS device. Its fix comes from the environment variable
// GPS_POSITION ("latitude,longitude"); without it the device reports a position with no fix.
// After Open it raises DeviceStateChanged and LocationChanged from a background thread, as a
// driver does.
using System;
using System.Globalization;
using System.Threading;

namespace Microsoft.WindowsMobile.gps.Location
{
    public delegate void LocationChangedEventHandler(object sender, LocationChangedEventArgs args);

    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);

    public class GpsDeviceState
    {
    }

    public class GpsPosition
    {
        public bool LatitudeValid;
        public bool LongitudeValid;
        public double Latitude;
        public double Longitude;
        public int SatelliteCount;
        public int SatellitesInViewCount;
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(GpsPosition position)
        {
            Position = position;
        }

        public GpsPosition Position { get; private set; }
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public DeviceStateChangedEventArgs(GpsDeviceState deviceState)
        {
            DeviceState = deviceState;
        }

        public GpsDeviceState DeviceState { get; private set; }
    }

    public class Gps
    {
        public event LocationChangedEventHandler LocationChanged;

        public event DeviceStateChangedEventHandler DeviceStateChanged;

        public bool Opened { get; private set; }

        public void Open()
        {
            Opened = true;
            Thread driver = new Thread(Report);
            driver.IsBackground = true;
            driver.Start();
        }

        public void Close()
        {
            Opened = false;
        }

        /// <summary>
        /// Runs once per Open, raising one DeviceStateChanged and one LocationChanged before the
        /// thread ends; Close does not stop it. The SDK sample's driver thread instead keeps
        /// raising events on every change until Close.
        /// </summary>
        private void Report()
        {
            GpsPosition position = new GpsPosition();
            string[] fix = (Environment.GetEnvironmentVariable("GPS_POSITION") ?? "").Split(',');
            if (fix.Length == 2)
            {
                position.LatitudeValid = double.TryParse(fix[0], NumberStyles.Float, CultureInfo.InvariantCulture, out position.Latitude);
                position.LongitudeValid = double.TryParse(fix[1], NumberStyles.Float, CultureInfo.InvariantCulture, out position.Longitude);
            }
            if (DeviceStateChanged != null)
            {
                DeviceStateChanged(this, new DeviceStateChangedEventArgs(new GpsDeviceState()));
            }
            if (LocationChanged != null)
            {
                LocationChanged(this, new LocationChangedEventArgs(position));
            }
        }
    }
}
