/*
 * Checks the three Tools finders that pick what Uninstall / Recovery removes against two sample
 * pnputil outputs, one listing devices and one listing driver packages. Each sample mixes entries
 * that should match with close misses.
 */
using Xunit;

namespace EspoDriverManager.Tests {
    // The rules by which Uninstall / Recovery picks what to remove from pnputil's output.
    public class ParsingTests {
        /// <summary>
        /// Entries are blocks of "Field: value" lines split by blank lines, and some lack Class
        /// Name or carry Driver Name. The scanner, the serial link and the PX-Printer entry name
        /// ESPO, ESPO-II or USB Printing Support in their descriptions, yet each fact below leaves
        /// them out.
        /// </summary>
        public const string Devices =
            "Microsoft PnP Utility\r\n\r\n" +
            "Instance ID:                USBPRINT\\MELVAVANESPO_PRINTER\\7&1&0&USB001\r\n" +
            "Device Description:         ESPO Printer\r\n" +
            "Class Name:                 Printer\r\n\r\n" +
            "Instance ID:                USBPRINT\\MELVAVANESPO-II_PRINTER\\7&2&0&USB002\r\n" +
            "Device Description:         ESPO-II Printer\r\n" +
            "Class Name:                 Printer\r\n\r\n" +
            "Instance ID:                SWD\\PRINTENUM\\{0F1E2D3C-0000-4000-8000-000000000002}\r\n" +
            "Device Description:         ESPO-II Printer\r\n" +
            "Class Name:                 PrintQueue\r\n\r\n" +
            "Instance ID:                USB\\VID_0FC8&PID_0002\\ESPO-II_SN2\r\n" +
            "Device Description:         USB Printing Support\r\n" +
            "Class Name:                 USB\r\n\r\n" +
            "Instance ID:                USB\\VID_0FC8&PID_0001\\5&3C\r\n" +
            "Device Description:         USB Printing Support\r\n" +
            "Driver Name:                usbprint.inf\r\n\r\n" +
            "Instance ID:                USB\\VID_0FC8&PID_0100\\SCAN\r\n" +
            "Device Description:         ESPO Scanner (USB Printing Support)\r\n\r\n" +
            "Instance ID:                USB\\VID_0403&PID_6001\\A1\r\n" +
            "Device Description:         FTDI ESPO-II serial link (USBPRINT)\r\n\r\n" +
            "Instance ID:                USBPRINT\\PX-PRINTER\\7&9\r\n" +
            "Device Description:         ESPO PX-Printer\r\n";

        /// <summary>
        /// Neither original name is enough alone: espo.inf also appears under class Scanner, and
        /// ESPO-II.INF under another provider with class Ports.
        /// </summary>
        public const string Drivers =
            "Microsoft PnP Utility\r\n\r\n" +
            "Published Name:     oem3.inf\r\nOriginal Name:      espo.inf\r\nProvider Name:      Melvavan\r\nClass Name:         Printer\r\n\r\n" +
            "Published Name:     oem7.inf\r\nOriginal Name:      ESPO-II.INF\r\nProvider Name:      Melvavan\r\nClass Name:         Printer\r\n\r\n" +
            "Published Name:     oem5.inf\r\nOriginal Name:      prnespo.inf\r\nProvider Name:      Microsoft\r\nClass Name:         Printer\r\n\r\n" +
            "Published Name:     oem9.inf\r\nOriginal Name:      espo.inf\r\nProvider Name:      Melvavan\r\nClass Name:         Scanner\r\n\r\n" +
            "Published Name:     oem4.inf\r\nOriginal Name:      ESPO-II.INF\r\nProvider Name:      FTDI\r\nClass Name:         Ports\r\n";

        [Fact]
        public void ModelDevicesKeepTheModelsApartAndLeaveOutUsbPrintingSupport() {
            // Only the ESPO 1 USBPRINT instance, not the ESPO-II ones, nor PX-Printer, whose
            // description also contains ESPO.
            Assert.Equal(new[] { @"USBPRINT\MELVAVANESPO_PRINTER\7&1&0&USB001" }, Tools.FindModelDevices(Tools.Espo1, Devices));
            // Both ESPO 2 instances, the USBPRINT device and the PrintQueue device, in sample
            // order; the USB support device is not among them.
            Assert.Equal(new[] { @"USBPRINT\MELVAVANESPO-II_PRINTER\7&2&0&USB002", @"SWD\PRINTENUM\{0F1E2D3C-0000-4000-8000-000000000002}" },
                Tools.FindModelDevices(Tools.Espo2, Devices));
        }

        [Fact]
        public void UsbPrintDevicesGoByModelNameElseByVendorId() {
            // ESPO 1 takes the PID_0001 device, whose id names no model; PID_0002 names ESPO-II,
            // and the scanner's PID_0100 is not taken.
            Assert.Equal(new[] { @"USB\VID_0FC8&PID_0001\5&3C" }, Tools.FindUsbPrintDevices(Tools.Espo1, Devices));
            // ESPO 2 lists the device naming ESPO-II first, then the PID_0001 device, in sample
            // order.
            Assert.Equal(new[] { @"USB\VID_0FC8&PID_0002\ESPO-II_SN2", @"USB\VID_0FC8&PID_0001\5&3C" }, Tools.FindUsbPrintDevices(Tools.Espo2, Devices));
        }

        [Fact]
        public void DriverPackagesAreOnlyThoseOfTheModelsOwnInf() {
            // oem9 is also espo.inf but is class Scanner, and oem5 has a different original name.
            Assert.Equal(new[] { "oem3.inf" }, Tools.FindDriverPackages(Tools.Espo1, Drivers));
            Assert.Equal(new[] { "oem7.inf" }, Tools.FindDriverPackages(Tools.Espo2, Drivers));
        }
    }
}
