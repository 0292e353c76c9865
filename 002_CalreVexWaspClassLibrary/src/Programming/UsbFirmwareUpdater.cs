/*
 * Programs a Wasp's firmware images over its USB stream through a product-specific programming
 * service chosen at construction. Program takes a Bundle or ManufacturingPackage and puts the
 * device into bootloader mode, erasing it first on WASP_B. It programs each image in list order,
 * writing the device's MAC into images that carry one, then leaves the bootloader and resets USB.
 * It returns false for an unknown package type, a failed erase or any exception.
 */
using CalreVex.WaspClassLibrary.USB;
using System;
using System.Collections.Generic;

namespace CalreVex.WaspClassLibrary.Programming
{
    public class UsbFirmwareUpdater
    {
        private Wasp _wasp;
        private UsbStream usb;

        private ProgrammingService prg;

        public UsbFirmwareUpdater(Wasp wasp)
        {
            _wasp = wasp;
            usb = _wasp.GetUsbStream();
            
            // WASP_B uses GS1011 and the WASP_N family GS2011, both working over the same USB
            // stream that is reset after programming.
            switch(_wasp.ProductType)
            {
                case ProductTypes.WASP_B:
                    prg = new GS1011(usb);
                    break;
                case ProductTypes.WASP_N:
                case ProductTypes.WASP_N_DORLEREN:
                case ProductTypes.WASP_N_N550:
                case ProductTypes.WASP_N1_N550:
                    prg = new GS2011(usb);
                    break;
                case ProductTypes.WASP_POE:
                case ProductTypes.WASP_POE_VER2:
                case ProductTypes.WASP_POE_N550:
                    break;
            }
        }

        internal bool Program(object bundle, IProgress<ProgrammingProgress> progress)
        {
            try
            {
                List<FirmwareStream> images;
                // An object of any other type returns false before the device is touched.
                if (bundle is Bundle)
                {
                    images = ((Bundle)bundle).GetFirmwareStreams();
                }
                else if (bundle is ManufacturingPackage)
                {
                    images = ((ManufacturingPackage)bundle).GetFirmwareStreams();
                }
                else
                {
                    return false;
                }

                prg.EnterBootLoaderMode();
                // Only WASP_B gets an explicit erase here; a failed erase still leaves bootloader
                // mode and resets USB before returning false.
                if ((_wasp.ProductType == ProductTypes.WASP_B) && (prg.Erase(progress) != StatusCodes.NO_ERROR))
                {
                    System.Diagnostics.Trace.WriteLine("Erase failed! Remove this device and attach another or close the loader.");
                    prg.LeaveBootLoaderMode();
                    usb.Reset();
                    return false;
                }
                foreach (FirmwareStream image in images)
                {
                    // The image is given this device's MAC before it is programmed.
                    if (image.HasMacAddress)
                    {
                        image.SetMacAddress(_wasp.MAC);
                    }
                    // The third argument is true for every image except the last by list position;
                    // with three images it is true, true, false.
                    prg.Program(image, progress, (images.IndexOf(image) < (images.Count - 1)));
                }
                prg.LeaveBootLoaderMode();
                usb.Reset();
                return true;
            }
            catch (Exception)
            {
                // Leaves the bootloader and resets as the other failure path does; the device may
                // not answer, so a second failure is not raised.
                try
                {
                    prg.LeaveBootLoaderMode();
                    usb.Reset();
                }
                catch (Exception) { }
                return false;
            }
        }
    }
}
