// A small replacement for the pcsc-sharp library (namespace PCSC.Iso7816): short command APDUs
// sent over a PCSC.SCardReader to Debian's pcsc-lite. It holds only what PRIVALIN calls.
using System;
using System.Linq;

namespace PCSC.Iso7816
{
    public enum IsoCase
    {
        Case2Short,
        Case3Short
    }

    public class CommandApdu
    {
        public IsoCase Case;
        public SCardProtocol Protocol;
        public byte CLA;
        public byte INS;
        public byte P1;
        public byte P2;
        public byte[] Data = new byte[0];
        public int Le;              // 0 .. 256, 0 und 256 senden 00

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            Case = isoCase;
            Protocol = protocol;
        }

        public byte[] ToArray()
        {
            byte[] h = { CLA, INS, P1, P2 };
            if (Case == IsoCase.Case2Short)
            {
                return h.Concat(new[] { (byte)Le }).ToArray();
            }
            return h.Concat(new[] { (byte)Data.Length }).Concat(Data).ToArray();
        }
    }

    public class Response
    {
        readonly byte[] Raw;

        public Response(byte[] raw)
        {
            Raw = raw;
        }

        public int StatusWord => (Raw[Raw.Length - 2] << 8) | Raw[Raw.Length - 1];

        public byte[] GetData()
        {
            return Raw.Take(Raw.Length - 2).ToArray();
        }
    }

    public class IsoReader
    {
        readonly SCardReader Reader;

        public SCardProtocol ActiveProtocol => Reader.ActiveProtocol;

        /// <summary>
        /// Connects its own handle to the reader and throws when that fails.
        /// </summary>
        public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            Reader = new SCardReader(context);
            SCardError e = Reader.Connect(readerName, mode, protocol);
            if (e != SCardError.Success)
            {
                throw new PCSCException(e, SCardHelper.StringifyError(e));
            }
        }

        public Response Transmit(CommandApdu apdu)
        {
            byte[] rsp = new byte[258];
            SCardError e = Reader.Transmit(SCardPCI.GetPci(Reader.ActiveProtocol), apdu.ToArray(), ref rsp);
            if (e != SCardError.Success)
            {
                throw new PCSCException(e, SCardHelper.StringifyError(e));
            }
            return new Response(rsp);
        }
    }
}
