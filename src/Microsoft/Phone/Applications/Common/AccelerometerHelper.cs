using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Devices.Sensors;

namespace Microsoft.Phone.Applications.Common
{
    /// <summary>
    /// One accelerometer reading, on the X, Y and Z axes, in units of gravity.
    /// </summary>
    public class Simple3DVector
    {
        public Simple3DVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }
    }

    public class AccelerometerHelperReadingEventArgs : EventArgs
    {
        public AccelerometerHelperReadingEventArgs(Simple3DVector rawAcceleration, Simple3DVector optimalyFilteredAcceleration)
        {
            RawAcceleration = rawAcceleration;
            OptimalyFilteredAcceleration = optimalyFilteredAcceleration;
        }

        public Simple3DVector RawAcceleration { get; private set; }

        /// <summary>
        /// The readings smoothed by a low-pass filter, steady enough to draw from.
        /// </summary>
        public Simple3DVector OptimalyFilteredAcceleration { get; private set; }
    }

    /// <summary>
    /// Filters the device's accelerometer readings for the application and tells whether the device is held still.
    /// </summary>
    public sealed class AccelerometerHelper
    {
        /// <summary>
        /// How many of the latest readings must agree for the device to count as stable.
        /// </summary>
        private const int StableReadings = 10;

        /// <summary>
        /// The share of each new reading that goes into the filtered one.
        /// </summary>
        private const double FilterFactor = 0.2;

        private static AccelerometerHelper s_instance;

        private readonly Queue<Simple3DVector> m_recentReadings = new Queue<Simple3DVector>();
        private Accelerometer m_sensor;
        private Simple3DVector m_filtered;
        private bool m_active;

        private AccelerometerHelper()
        {
            StabilityThreshold = 0.02;
        }

        public static AccelerometerHelper Instance
        {
            get { return s_instance ?? (s_instance = new AccelerometerHelper()); }
        }

        public event EventHandler<AccelerometerHelperReadingEventArgs> ReadingChanged;

        /// <summary>
        /// How far, in units of gravity, the latest readings may stray from their mean while the device counts as stable.
        /// </summary>
        public double StabilityThreshold { get; set; }

        /// <summary>
        /// True while the latest readings all stay within StabilityThreshold of their mean.
        /// </summary>
        public bool DeviceStable { get; private set; }

        /// <summary>
        /// Starts and stops the accelerometer. A new start forgets the earlier readings.
        /// </summary>
        public bool Active
        {
            get { return m_active; }
            set
            {
                if (value == m_active)
                {
                    return;
                }
                m_active = value;
                if (value)
                {
                    lock (m_recentReadings)
                    {
                        m_recentReadings.Clear();
                        m_filtered = null;
                        DeviceStable = false;
                    }
                    if (m_sensor == null)
                    {
                        m_sensor = new Accelerometer();
                        m_sensor.ReadingChanged += sensor_ReadingChanged;
                    }
                    m_sensor.Start();
                }
                else if (m_sensor != null)
                {
                    m_sensor.Stop();
                }
            }
        }

        private void sensor_ReadingChanged(object sender, AccelerometerReadingEventArgs e)
        {
            Simple3DVector raw = new Simple3DVector(e.X, e.Y, e.Z);
            Simple3DVector filtered;
            lock (m_recentReadings)
            {
                filtered = m_filtered == null ? raw : new Simple3DVector(
                    m_filtered.X + FilterFactor * (raw.X - m_filtered.X),
                    m_filtered.Y + FilterFactor * (raw.Y - m_filtered.Y),
                    m_filtered.Z + FilterFactor * (raw.Z - m_filtered.Z));
                m_filtered = filtered;

                m_recentReadings.Enqueue(raw);
                if (m_recentReadings.Count > StableReadings)
                {
                    m_recentReadings.Dequeue();
                }
                double meanX = m_recentReadings.Average(r => r.X);
                double meanY = m_recentReadings.Average(r => r.Y);
                double meanZ = m_recentReadings.Average(r => r.Z);
                DeviceStable = m_recentReadings.Count == StableReadings && m_recentReadings.All(r =>
                    Math.Abs(r.X - meanX) <= StabilityThreshold && Math.Abs(r.Y - meanY) <= StabilityThreshold && Math.Abs(r.Z - meanZ) <= StabilityThreshold);
            }

            EventHandler<AccelerometerHelperReadingEventArgs> handler = ReadingChanged;
            if (handler != null)
            {
                handler(this, new AccelerometerHelperReadingEventArgs(raw, filtered));
            }
        }
    }
}
