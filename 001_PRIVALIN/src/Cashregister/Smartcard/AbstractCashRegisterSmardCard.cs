using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

using PCSC.Iso7816;

namespace Cashregister.Smartcard
{
    /// <summary>
    /// Card commands as short APDUs over the IsoReader. Handle tells whether the card class does
    /// the work itself (Hdl) or leaves the card to the caller's own APDUs.
    /// </summary>
    public abstract class AbstractCashRegisterSmardCard : ICashRegisterSmartCard
    {
        protected IsoReader isoReader;
        protected Boolean Handle;
        protected String LsErr;         // Fehler der letzten Signatur
        protected String CmRsp;         // Statuswort der letzten Antwort
        protected String ZfVaInfo;      // Kartenversion

        protected AbstractCashRegisterSmardCard(IsoReader toSet, Boolean SetHandle)
        {
            isoReader = toSet;
            Handle = SetHandle;
        }

        public abstract void PrepareSignature();
        public abstract Byte[] Sign(String pin, Byte[] SHA256HASH);
        public abstract Byte[] SignWithoutSelection(String pin, Byte[] SHA256HASH);
        public abstract String ReadCertificateSerialDecimal();
        public abstract String ReadCertificateSerialHex();
        public abstract X509Certificate2 ReadCertificate();
        public abstract Byte[] ReadCertificateByte();
        public abstract String ReadCIN();
        public abstract Boolean Hdl();
        public abstract String ZfVa(String Set);
        public abstract String Err();

        /// <summary>
        /// Command with Le only; Le 0 asks for up to 256 bytes.
        /// </summary>
        internal static Response SendCase2APDU(IsoReader reader, Byte cla, Byte ins, Byte p1, Byte p2, Int32 le)
        {
            CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol) { CLA = cla, INS = ins, P1 = p1, P2 = p2, Le = le };
            return reader.Transmit(apdu);
        }

        /// <summary>
        /// Command with data and no Le.
        /// </summary>
        internal static Response SendCase3APDU(IsoReader reader, Byte cla, Byte ins, Byte p1, Byte p2, Byte[] data)
        {
            CommandApdu apdu = new CommandApdu(IsoCase.Case3Short, reader.ActiveProtocol) { CLA = cla, INS = ins, P1 = p1, P2 = p2, Data = data };
            return reader.Transmit(apdu);
        }

        /// <summary>
        /// SELECT (INS 0xA4) by file identifier, without answer data.
        /// </summary>
        protected void SendSelectFID(Byte[] fid)
        {
            SendCase3APDU(isoReader, 0x00, 0xA4, 0x00, 0x0C, fid);
        }

        /// <summary>
        /// Selects df and ef, then reads the certificate with READ BINARY: first the DER header
        /// 30 82 HH LL, whose length says how many bytes follow, then the rest in blocks of up to
        /// 256 bytes at the running offset.
        /// </summary>
        protected Byte[] GetCertificateByte(Byte[] df, Byte[] ef)
        {
            SendSelectFID(df);
            SendSelectFID(ef);
            List<Byte> cert = new List<Byte>(SendCase2APDU(isoReader, 0x00, 0xB0, 0x00, 0x00, 4).GetData());
            int len = 4 + (cert[2] << 8 | cert[3]);
            while (cert.Count < len)
            {
                Byte[] data = SendCase2APDU(isoReader, 0x00, 0xB0, (Byte)(cert.Count >> 8), (Byte)cert.Count, Math.Min(len - cert.Count, 256)).GetData();
                if (data.Length == 0)
                {
                    break;
                }
                cert.AddRange(data);
            }
            return cert.ToArray();
        }

        protected X509Certificate2 GetCertificate(Byte[] df, Byte[] ef)
        {
            return new X509Certificate2(GetCertificateByte(df, ef));
        }

        /// <summary>
        /// GetSerialNumber gives the serial little-endian; a 0 byte on top keeps it positive.
        /// </summary>
        protected BigInteger GetCertificateSerial(Byte[] df, Byte[] ef)
        {
            return new BigInteger(GetCertificate(df, ef).GetSerialNumber().Concat(new Byte[] { 0 }).ToArray());
        }
    }
}
