using System;
using System.Linq;

namespace Cashregister
{
    public static class CashRegisterUtil
    {
        /// <summary>
        /// PIN block for VERIFY: 2 and the PIN length, the PIN digits as nibbles, padded with F to
        /// 8 bytes; "123456" gives 26 12 34 56 FF FF FF FF. Only 4 to 12 digits fit.
        /// </summary>
        public static Byte[] GetFormat1PIN(String pin)
        {
            if (pin.Length < 4 || pin.Length > 12)
            {
                throw new Exception("Wrong PIN len");
            }
            String blk = ("2" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            return Enumerable.Range(0, 8).Select(i => Convert.ToByte(blk.Substring(2 * i, 2), 16)).ToArray();
        }

        public static String ByteArrayToHexString(Byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }
    }
}
