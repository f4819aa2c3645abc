// Plain stand-in for the OPOS printer control oposatlLib (the COM control of the receipt
// printer's OPOS driver, which needs the device). Open succeeds only for the device names set in
// the environment variable OPOS_DEVICES (comma-separated, default ReceiptPrinter-1); any other
// name gets OPOS_E_NOEXIST. Every call the opened printer receives goes to standard output, one
// line a call, with the escape character shown as "ESC", so a run shows the paper.
using System;
using System.Linq;

namespace oposatlLib
{
    public enum OposConsts
    {
        OPOS_SUCCESS = 0,
        OPOS_E_NOEXIST = 109,
        PTR_S_RECEIPT = 2,
        PTR_BC_CENTER = -2,
        PTR_BC_TEXT_NONE = -11
    }

    public interface IOPOSPOSPrinter
    {
        int Open(string DeviceName);
        int ClaimDevice(int Timeout);
        bool DeviceEnabled { set; }
        int DirectIO(int Command, ref int pData, ref string pString);
        int PrintBitmap(int Station, string FileName, int Width, int Alignment);
        int PrintBarCode(int Station, string Data, int Symbology, int Height, int Width, int Alignment, int TextPosition);
        int PrintImmediate(int Station, string Data);
        int ReleaseDevice();
        int Close();
    }

    public class MT_OposClass : IOPOSPOSPrinter
    {
        public int Open(string DeviceName)
        {
            string Dev = Environment.GetEnvironmentVariable("OPOS_DEVICES") ?? "ReceiptPrinter-1";
            if (!Dev.Split(',').Select(s => s.Trim()).Contains(DeviceName))
            {
                return (int)OposConsts.OPOS_E_NOEXIST;
            }
            return Out("Open", DeviceName);
        }

        public int ClaimDevice(int Timeout)
        {
            return Out("ClaimDevice", Timeout);
        }

        public bool DeviceEnabled
        {
            set
            {
                Out("DeviceEnabled", value);
            }
        }

        public int DirectIO(int Command, ref int pData, ref string pString)
        {
            return Out("DirectIO", Command, pData, pString);
        }

        public int PrintBitmap(int Station, string FileName, int Width, int Alignment)
        {
            return Out("PrintBitmap", Station, FileName, Width, Alignment);
        }

        public int PrintBarCode(int Station, string Data, int Symbology, int Height, int Width, int Alignment, int TextPosition)
        {
            return Out("PrintBarCode", Station, Data, Symbology, Height, Width, Alignment, TextPosition);
        }

        public int PrintImmediate(int Station, string Data)
        {
            return Out("PrintImmediate", Station, Data);
        }

        public int ReleaseDevice()
        {
            return Out("ReleaseDevice");
        }

        public int Close()
        {
            return Out("Close");
        }

        static int Out(string Name, params object[] Arg)
        {
            Console.WriteLine(string.Join(" ", new object[] { Name }.Concat(Arg)).Replace("\x1b", "ESC"));
            return (int)OposConsts.OPOS_SUCCESS;
        }
    }
}
