using System;

using PCSC.Iso7816;

namespace Cashregister.Smartcard
{
    public static class CashRegisterSmartCardFactory
    {
        // Applikationsname Signatur
        private static readonly Byte[] AID_SIG = { 160, 0, 0, 1, 24, 69, 67 };

        /// <summary>
        /// A card that selects the signature application AID_SIG is an ACOS card and is handled by
        /// SmardCard_ACOS itself. Every other card comes back with Hdl() false, and ReaderRec
        /// talks to it by its own APDUs.
        /// </summary>
        public static ICashRegisterSmartCard createInstance(IsoReader isoReader)
        {
            // SELECT by DF name (P1 0x04), no answer data wanted (P2 0x0C)
            Response response = AbstractCashRegisterSmardCard.SendCase3APDU(isoReader, 0x00, 0xA4, 0x04, 0x0C, AID_SIG);
            if (response.StatusWord != 0x9000)
            {
                return new SmardCard_ACOS(isoReader, false);
            }
            SmardCard_ACOS card = new SmardCard_ACOS(isoReader, true);
            card.ZfVa("A-Trust ACOS");
            return card;
        }
    }
}
