/*
 * Decodes a calibration response. Payload byte 1 selects the calibration ID, and the switch reads
 * only the fields that ID defines. All other properties keep their default values, and
 * CustomCalibrationData stays null unless a custom parameter response is decoded.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
	public class CalibrationResponseEventArgs : MessageEventArgs
	{
		internal CalibrationResponseEventArgs(AntData antData)
			: base(antData)
		{
			ID = (CalibrationID)antData.Payload[1];

			switch (ID)
			{
				case CalibrationID.CTFMessage:
				{
					if (1 == antData.Payload[2])
					{
						// Read big-endian only when byte 2 is 1, e.g. bytes 0x01 and 0xF4 give 256
						// + 244 = 500.
						Offset = (ushort)(antData.Payload[6]*256 + antData.Payload[7]);
					}
				}
				break;
				
				// Calibration Data for Power SensorConnect.
				case CalibrationID.AutoZeroSupport:
				{
					// Bit 0 holds the enable flag and bit 1 holds the status, which is shifted
					// down to 0 or 1.
					AutoZeroEnable = (antData.Payload[2] & 0x01) == 0x01;
					AutoZeroStatus = (AutoZero)((antData.Payload[2] & 0x02) >> 1);
				}
				break;

				case CalibrationID.ManualZeroSucceeded:
				{
					AutoZeroStatus = (AutoZero)antData.Payload[2];
					// BitConverter uses the machine's byte order, unlike the explicit
					// high-byte-first Offset read above.
					CalibrationData = BitConverter.ToInt16(antData.Payload, 6);
				}
				break;

				case CalibrationID.CalibrationFailed:
				{
					AutoZeroStatus = (AutoZero)antData.Payload[2];
					CalibrationData = BitConverter.ToInt16(antData.Payload, 6);
				}
				break;

				case CalibrationID.CustomParameterResponse:
				case CalibrationID.CustomParameterUpdateResponse:
				{
					// This response is currently defined as 6 manufacturer specific data bytes.
					CustomCalibrationData = new byte[6];
					// Copies payload bytes 2 to 7.
					Array.Copy(antData.Payload, 2, CustomCalibrationData, 0, CustomCalibrationData.Length);
				}
				break;
				
				// Unknown IDs set only ID and leave every other property at its default.
				default:
				break;
			} // switch
		}

		public CalibrationID ID { get; private set; }

		// Calibration Data for Power SensorConnect.
		public bool AutoZeroEnable { get; private set; }
		public AutoZero AutoZeroStatus { get; private set; }
		public short CalibrationData { get; private set; }
		public byte[] CustomCalibrationData { get; private set; }

		// Calibration Data for CT Frequency based Power sensor.
		public ushort Offset { get; private set; }
	}
}
