/*
 * Decodes muscle oxygen readings from received pages into properties. Base parsing runs first.
 * Page 1 is unpacked here field by field, and any other page number goes to ParseCommonDataPages.
 * Each page 1 replaces all readings, then raises one change notification for the whole object.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class MuscleOxygenMonitor : AntDevice, INotifyPropertyChanged
    {
        private enum DataPages
        {
            MuscleOxygenData = 0x1,
            Commands = 0x2,
        }

        public enum MeasurementInterval
        {
            Reserved,
            _250ms,
            _500ms,
            _1sec,
            _2sec
        }

        public enum Notifications
        {
            UTCTimeSet,
            UTCTimeRequired
        }

        public byte EventCount { get; private set; }
        public Notifications UTCTime { get; private set; }
        public bool SupportsANTFS { get; private set; }
        public MeasurementInterval Interval { get; private set; }
        public bool AmbientLightTooHigh { get; private set; }
        public float TotalHemoglobinConcentration { get; private set; }
        public float PreviousSaturatedHemoglobin { get; private set; }
        public float CurrentSaturatedHemoglobin { get; private set; }

        public MuscleOxygenMonitor(System.Threading.SynchronizationContext ctx, AntData antData)
            : base(ctx, antData)
        {
        }

        public override void Parse(AntData antData)
        {
            base.Parse(antData);

            switch (antData.Payload[0])
            {
                // data page 1: Muscle Oxygen Data
                case (byte)DataPages.MuscleOxygenData:
                    // Cleared first so the flag reflects only this page; any of the three readings
                    // below may set it again.
                    AmbientLightTooHigh = false;
                    UTCTime = (Notifications)antData.Payload[2];
                    SupportsANTFS = (antData.Payload[3] & 0x01) == 1;
                    // Bit 0 of byte 3 is the ANT-FS flag and the bits above it hold the interval.
                    // For example, 0x07 gives SupportsANTFS true and interval 3, which is _1sec. A
                    // value above 4 casts to an unnamed enum value.
                    Interval = (MeasurementInterval)(antData.Payload[3] >> 1);

                    // The low 12 bits of bytes 4 and 5, read little-endian on a little-endian
                    // host. Bytes 0x34 and 0x12 give 0x234, which is 564, stored as 5.64. 0xffe
                    // and 0xfff are markers, not readings.
                    var thc = (UInt16)(BitConverter.ToUInt16(antData.Payload, 4) & 0xfff);
                    if (thc == 0xffe)
                    {
                        TotalHemoglobinConcentration = float.NaN;
                        AmbientLightTooHigh = true;
                    }
                    else if (thc == 0xfff)
                    {
                        TotalHemoglobinConcentration = float.NaN;
                    }
                    else
                    {
                        TotalHemoglobinConcentration = thc * 0.01f;
                    }

                    // Ten bits spanning bytes 5 and 6: the upper nibble of byte 5 and the low six
                    // bits of byte 6. A word of 0x0640 gives 0x64, which is 100, stored as 10.0.
                    var psh = (UInt16)((BitConverter.ToUInt16(antData.Payload, 5) & 0x3ff0) >> 4);
                    if (psh == 0x3fe)
                    {
                        PreviousSaturatedHemoglobin = float.NaN;
                        AmbientLightTooHigh = true;
                    }
                    else if (psh == 0x3ff)
                    {
                        PreviousSaturatedHemoglobin = float.NaN;
                    }
                    else
                    {
                        PreviousSaturatedHemoglobin = psh * 0.1f;
                    }

                    // The top ten bits of bytes 6 and 7. Byte 6 = 0x80 and byte 7 = 0x0A give
                    // 0x2A, which is 42, stored as 4.2.
                    var sh = (UInt16)((BitConverter.ToUInt16(antData.Payload, 6) & 0xffc0) >> 6);
                    if (sh == 0x3fe)
                    {
                        CurrentSaturatedHemoglobin = float.NaN;
                        AmbientLightTooHigh = true;
                    }
                    else if (sh == 0x3ff)
                    {
                        CurrentSaturatedHemoglobin = float.NaN;
                    }
                    else
                    {
                        CurrentSaturatedHemoglobin = sh * 0.1f;
                    }

                    // An empty property name tells listeners that every property may have changed,
                    // so one event covers all the fields set above.
                    OnPropertyChanged(string.Empty);

                    break;
                default:
                    ParseCommonDataPages(antData);
                    break;
            }
        }
    }
}
