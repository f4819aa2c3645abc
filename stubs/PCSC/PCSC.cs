// A small replacement for the pcsc-sharp library (namespace PCSC) calling Debian's pcsc-lite
// (libpcsclite.so.1, daemon pcscd). It holds only what PRIVALIN calls. pcsc-lite's DWORD and LONG
// are native-size (unsigned) longs on 64-bit Linux, so they are passed as IntPtr.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    // Werte von pcsc-lite
    public enum SCardScope
    {
        System = 2
    }

    public enum SCardShareMode
    {
        Shared = 2
    }

    public enum SCardProtocol
    {
        T0 = 1,
        T1 = 2,
        Any = T0 | T1
    }

    public enum SCardError : uint
    {
        Success = 0,
        InternalError = 0x80100001,
        InvalidHandle = 0x80100003,
        InvalidParameter = 0x80100004,
        NoMemory = 0x80100006,
        InsufficientBuffer = 0x80100008,
        UnknownReader = 0x80100009,
        Timeout = 0x8010000A,
        SharingViolation = 0x8010000B,
        NoSmartcard = 0x8010000C,
        ProtocolMismatch = 0x8010000F,
        InvalidValue = 0x80100011,
        CommunicationError = 0x80100013,
        UnknownError = 0x80100014,
        NotTransacted = 0x80100016,
        ReaderUnavailable = 0x80100017,
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
        UnresponsiveCard = 0x80100066,
        UnpoweredCard = 0x80100067,
        ResetCard = 0x80100068,
        RemovedCard = 0x80100069
    }

    public class PCSCException : Exception
    {
        public SCardError SCardError;

        public PCSCException(SCardError error, string message) : base(message)
        {
            SCardError = error;
        }
    }

    public static class SCardHelper
    {
        // Texte wie unter Windows
        public static string StringifyError(SCardError error)
        {
            switch (error)
            {
                case SCardError.Success: return "The operation completed successfully.";
                case SCardError.InternalError: return "An internal consistency check failed.";
                case SCardError.InvalidHandle: return "The supplied handle was invalid.";
                case SCardError.InvalidParameter: return "One or more of the supplied parameters could not be properly interpreted.";
                case SCardError.NoMemory: return "Not enough memory available to complete this command.";
                case SCardError.InsufficientBuffer: return "The data buffer to receive returned data is too small for the returned data.";
                case SCardError.UnknownReader: return "The specified reader name is not recognized.";
                case SCardError.Timeout: return "The user-specified timeout value has expired.";
                case SCardError.SharingViolation: return "The smart card cannot be accessed because of other connections outstanding.";
                case SCardError.NoSmartcard: return "The operation requires a Smart Card, but no Smart Card is currently in the device.";
                case SCardError.ProtocolMismatch: return "The requested protocols are incompatible with the protocol currently in use with the smart card.";
                case SCardError.InvalidValue: return "One or more of the supplied parameters values could not be properly interpreted.";
                case SCardError.CommunicationError: return "An internal communications error has been detected.";
                case SCardError.UnknownError: return "An internal error has been detected, but the source is unknown.";
                case SCardError.NotTransacted: return "An attempt was made to end a non-existent transaction.";
                case SCardError.ReaderUnavailable: return "The specified reader is not currently available for use.";
                case SCardError.NoService: return "The Smart card resource manager is not running.";
                case SCardError.ServiceStopped: return "The Smart card resource manager has shut down.";
                case SCardError.NoReadersAvailable: return "Cannot find a smart card reader.";
                case SCardError.UnresponsiveCard: return "The smart card is not responding to a reset.";
                case SCardError.UnpoweredCard: return "Power has been removed from the smart card, so that further communication is not possible.";
                case SCardError.ResetCard: return "The smart card has been reset, so any shared state information is invalid.";
                case SCardError.RemovedCard: return "The smart card has been removed, so that further communication is not possible.";
                default: return "Smart card error 0x" + ((uint)error).ToString("X8");
            }
        }

        internal static SCardError Err(IntPtr rc)
        {
            return (SCardError)(uint)rc.ToInt64();
        }

        internal static void Chk(IntPtr rc)
        {
            SCardError e = Err(rc);
            if (e != SCardError.Success)
            {
                throw new PCSCException(e, StringifyError(e));
            }
        }
    }

    internal static class Lite
    {
        const string Lib = "libpcsclite.so.1";

        [DllImport(Lib)]
        public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
        [DllImport(Lib)]
        public static extern IntPtr SCardReleaseContext(IntPtr ctx);
        [DllImport(Lib)]
        public static extern IntPtr SCardListReaders(IntPtr ctx, string groups, byte[] readers, ref IntPtr len);
        [DllImport(Lib)]
        public static extern IntPtr SCardGetStatusChange(IntPtr ctx, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);
        [DllImport(Lib)]
        public static extern IntPtr SCardConnect(IntPtr ctx, string reader, IntPtr share, IntPtr protocols, out IntPtr card, out IntPtr active);
        [DllImport(Lib)]
        public static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
        [DllImport(Lib)]
        public static extern IntPtr SCardTransmit(IntPtr card, IntPtr sendPci, byte[] send, IntPtr sendLen, IntPtr recvPci, byte[] recv, ref IntPtr recvLen);

        // SCARD_READERSTATE
        [StructLayout(LayoutKind.Sequential)]
        public struct ReaderState
        {
            public IntPtr Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] Atr;
        }
    }

    public class SCardContext
    {
        internal IntPtr Hdl;

        public void Establish(SCardScope scope)
        {
            SCardHelper.Chk(Lite.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out Hdl));
        }

        /// <summary>
        /// No reader gives an empty list.
        /// </summary>
        public string[] GetReaders()
        {
            IntPtr len = IntPtr.Zero;
            IntPtr rc = Lite.SCardListReaders(Hdl, null, null, ref len);
            if (SCardHelper.Err(rc) == SCardError.NoReadersAvailable)
            {
                return new string[0];
            }
            SCardHelper.Chk(rc);
            byte[] buf = new byte[len.ToInt64()];
            SCardHelper.Chk(Lite.SCardListReaders(Hdl, null, buf, ref len));
            // Mehrfachstring: Namen durch \0 getrennt, am Ende \0\0
            return Encoding.UTF8.GetString(buf, 0, (int)len.ToInt64()).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            IntPtr name = Marshal.StringToHGlobalAnsi(readerName);
            try
            {
                var st = new Lite.ReaderState[] { new Lite.ReaderState { Reader = name, Atr = new byte[33] } };
                SCardHelper.Chk(Lite.SCardGetStatusChange(Hdl, IntPtr.Zero, st, (IntPtr)1));
                byte[] atr = new byte[st[0].AtrLen.ToInt64()];
                Array.Copy(st[0].Atr, atr, atr.Length);
                return new SCardReaderState { ReaderName = readerName, EventState = st[0].EventState.ToInt64(), Atr = atr };
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }
        }

        ~SCardContext()
        {
            if (Hdl != IntPtr.Zero)
            {
                Lite.SCardReleaseContext(Hdl);
            }
        }
    }

    public class SCardReaderState
    {
        public string ReaderName;
        public long EventState;
        public byte[] Atr;
    }

    public class SCardReader
    {
        IntPtr Card;

        public SCardContext CurrentContext { get; private set; }
        public string ReaderName { get; private set; }
        public SCardProtocol ActiveProtocol { get; private set; }

        public SCardReader(SCardContext context)
        {
            CurrentContext = context;
        }

        /// <summary>
        /// ReaderName stays null when the connection fails.
        /// </summary>
        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            IntPtr card, active;
            SCardError e = SCardHelper.Err(Lite.SCardConnect(CurrentContext.Hdl, readerName, (IntPtr)mode, (IntPtr)protocol, out card, out active));
            if (e == SCardError.Success)
            {
                Card = card;
                ActiveProtocol = (SCardProtocol)active.ToInt64();
                ReaderName = readerName;
            }
            return e;
        }

        /// <summary>
        /// receiveBuffer is resized to the length the card sent.
        /// </summary>
        public SCardError Transmit(IntPtr sendPci, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            IntPtr len = (IntPtr)receiveBuffer.Length;
            SCardError e = SCardHelper.Err(Lite.SCardTransmit(Card, sendPci, sendBuffer, (IntPtr)sendBuffer.Length, IntPtr.Zero, receiveBuffer, ref len));
            if (e == SCardError.Success)
            {
                Array.Resize(ref receiveBuffer, (int)len.ToInt64());
            }
            return e;
        }

        ~SCardReader()
        {
            if (Card != IntPtr.Zero)
            {
                Lite.SCardDisconnect(Card, IntPtr.Zero);
            }
        }
    }

    public static class SCardPCI
    {
        static readonly Dictionary<SCardProtocol, IntPtr> Pci = new Dictionary<SCardProtocol, IntPtr>();

        /// <summary>
        /// SCARD_IO_REQUEST { dwProtocol, cbPciLength } with native-size fields, kept for the
        /// program's lifetime.
        /// </summary>
        public static IntPtr GetPci(SCardProtocol protocol)
        {
            lock (Pci)
            {
                IntPtr p;
                if (!Pci.TryGetValue(protocol, out p))
                {
                    p = Marshal.AllocHGlobal(2 * IntPtr.Size);
                    Marshal.WriteIntPtr(p, (IntPtr)protocol);
                    Marshal.WriteIntPtr(p, IntPtr.Size, (IntPtr)(2 * IntPtr.Size));
                    Pci[protocol] = p;
                }
                return p;
            }
        }
    }
}
