/*
 * Decodes the crank parameters page: the crank length from byte 4, four two-bit status fields
 * packed into byte 5, and an auto crank length flag from byte 6.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;

    public class CrankParametersEventArgs : MessageEventArgs
    {
        public enum CrankStatus
        {
            LengthInvalid = 0,
            DefaultLengthUsed = 1,
            LengthManuallySet = 2,
            LengthAutomaticallySet = 3
        }

        public enum SoftwareStatus
        {
            Undefined = 0,
            RightSideOlder = 1,
            LeftSideOlder = 2,
            Match = 3
        }

        public enum AvailabilityStatus
        {
            Undefined = 0,
            Left = 1,
            Right = 2,
            Both = 3
        }

        public enum CalibrationStatus
        {
            Undefined = 0,
            CustomCalibrationNotRequired = 1,
            CustomCalibrationRequired = 2
        }

        public double CrankLength { get; private set; }
        public CrankStatus CrankLengthStatus { get; private set; }
        public AvailabilityStatus SensorAvailabilityStatus { get; private set; }
        public SoftwareStatus SoftwareMismatchStatus { get; private set; }
        public CalibrationStatus CustomCalibrationStatus { get; private set; }
        public bool AutoCrankLength { get; private set; }

        internal CrankParametersEventArgs(AntData antData)
            : base(antData)
        {
            // Counts half-millimetre steps above 110, the inverse of SetCrankLength: 125 gives
            // 172.5 and 255 gives 237.5.
            CrankLength = (antData.Payload[4] * .5) + 110.0;
            // From the low to the high bits of byte 5: crank length status, software mismatch,
            // sensor availability and custom calibration. Each two-bit value is cast to its enum,
            // so a CalibrationStatus of 3 has no named member.
            CrankLengthStatus = (CrankStatus)(antData.Payload[5] & 0x03);
            SoftwareMismatchStatus = (SoftwareStatus)((antData.Payload[5] & 0x0C) >> 2);
            SensorAvailabilityStatus = (AvailabilityStatus)((antData.Payload[5] & 0x30) >> 4);
            CustomCalibrationStatus = (CalibrationStatus)((antData.Payload[5] & 0xC0) >> 6);
            // Any nonzero byte 6 reads as true.
            AutoCrankLength = BitConverter.ToBoolean(antData.Payload, 6);
        }
    }
}
