using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Represents a Universal Patch Interface Frame for use with the Dorleren Patch/Chirp Bootloader
    /// </summary>
    public class UartHostInterfaceFrame
    {
        #region constants
        /// <summary>
        /// Header layout: SOF, service class, one unused byte, additional info (UInt16), length
        /// (UInt16) and checksum.
        /// </summary>
        public const int HEADERSize = 8;
        /// <summary>
        /// Maximum parameter length; the Parameters setter rejects anything larger.
        /// </summary>
        public const int PARAMETERMaxSize = 1514;
        #endregion
        #region enums
        public enum ServiceClass
        {
            DataService = 00,
            KernelMsgService = 01,
            DownloadService = 02,
            DebugService = 03,
            TraceService = 06,
            ROMDebugService = 07,
            UPIService = 64
        };
        #endregion

        private const byte SOF = 0xa5;
        private byte[] header = new byte[HEADERSize];
        private byte[] parameters;
     
        /// <summary>
        /// Used to parse a byte array and create a UPI frame.
        /// </summary>
        /// <param name="frame"></param>
        public UartHostInterfaceFrame(Byte[] frame)
        {
            // Check if the frame is complete
            if (frame.Length < HEADERSize)
                throw new ArgumentException("The frame has less than 8 bytes.");
            // Make the SOF was detected and that is the first character
            if (frame[0] != UartHostInterfaceFrame.SOF)
                throw new ArgumentException("The frame did not begin with SOF.");
            // Collect the header
            for (int i = 0; i < header.Length; i++)
                header[i] = frame[i];
            // Check the header
            if (header[7] != (byte)(~header.Skip(1).Take(6).Sum(hdr => hdr))) // Add bytes from SC to CH and check the checksum
                throw new ArgumentException("Invalid header.");
            // collect parameters
            parameters = frame.Skip(UartHostInterfaceFrame.HEADERSize).ToArray();
        }

        /// <summary>
        /// Used to create a UPI frame.
        /// </summary>
        /// <param name="serviceClass">The UPI service class.</param>
        /// <param name="parameters"></param>
        public UartHostInterfaceFrame(ServiceClass serviceClass, Byte[] parameters)
            : this(serviceClass, 0x0000, parameters)
        {
    
        }
        /// <summary>
        /// Used to create a UPI frame.
        /// </summary>
        /// <param name="serviceClass">The UPI service class.</param>
        /// <param name="info">The uint16 additional info per the protocol.</param>
        /// <param name="parameters"></param>
        public UartHostInterfaceFrame(ServiceClass serviceClass, UInt16 info, Byte[] parameters)
        {
            // First character is always the SOF
            header[0] = UartHostInterfaceFrame.SOF;
            Service = serviceClass;
            AdditionalInfo = info;
            Parameters = parameters;
            // Calculate Checksum by adding all the bytes from SC thru CH, take the inverse, and mask with 0xff
            Checksum = (byte)~header.Skip(1).Take(6).Sum(hdr => hdr);  
        }
      
        public UInt16 AdditionalInfo
        {
            get { return BitConverter.ToUInt16(header, 3); }
            // Little-endian on the usual platforms, because BitConverter follows host byte order.
            private set { BitConverter.GetBytes(value).CopyTo(header, 3); }
        }
        public UInt16 Length
        {
            get { return BitConverter.ToUInt16(header, 5); }
            private set { BitConverter.GetBytes(value).CopyTo(header, 5); }
        }
        public Byte Checksum
        {
            get { return header[7]; }
            private set { header[7] = value; }
        }
        public Byte[] Parameters
        {
            get { return parameters; }
            private set
            {
                if (value.Length <= UartHostInterfaceFrame.PARAMETERMaxSize)
                {
                    parameters = value;
                    // Keeps the header length field matching the parameters, so the checksum
                    // computed next covers it.
                    BitConverter.GetBytes((UInt16)value.Length).CopyTo(header, 5);
                }
                else
                    throw new ArgumentException("The length of the parameters argument is too big.");
            }
        }
        public ServiceClass Service
        {
            get { return (ServiceClass)header[1]; }
            private set { header[1] = (byte)value; }
        }

        public Byte[] GetFrame()
        {
            // Output is the 8-byte header followed by the parameters.
            return header.Concat(parameters).ToArray();
        }
    }
}
