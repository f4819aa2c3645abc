/*
 * Wraps one PC/SC reader and its card to read the signing certificate and produce signatures. Asgn
 * connects to a named reader and picks the access path: when the ICashRegisterSmartCard reports
 * Hdl() true, certificate reads and signing go through it. Otherwise raw APDUs go out through
 * TransmitApdu, and the card OS number taken from the version query selects the PIN verify form.
 * Results and errors land in public fields (ZfSn, ZfDa, SgWt, Err, CmRs) rather than return
 * values. Asgn must run first, because the other methods use Reader, Pci or smartCard.
 */
using PCSC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Cashregister.Smartcard;
using PCSC.Iso7816;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using RegisterIntegration.Extensions;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Util;

namespace PRIVALIN
{
    public class ReaderRec
    {
        public string Name;
        public SCardReader Reader;
        public ICashRegisterSmartCard smartCard;
        public IsoReader isoReader;

        public IntPtr Pci;
        /// <summary>
        /// Stays 0 unless the version reply matches one of the two tested prefixes; with 0, Sign
        /// sends no PIN verify.
        /// </summary>
        public int CardOs;       // 50/53 oder 0
        public string Err;       // Fehler im Reader

        public string RkSn;        // Seriennummer des aktuellen Zertifikates
        public string ZfVa;        // Kartenversion
        public string ZfDa;        // Zertifikatsdaten
        public string ZfPn;        // Pin zur Karte
        public string ZfSn;        // Seriennummer im Zertifikat
        public string PlKy;        // Public Key im Zertifikat
        public string SgWt;        // Signatur des Wertes
        public string PnEr;        // Pin Error
        /// <summary>
        /// Hex text of the status word from the last TransmitApdu call; Sign checks it for a "90"
        /// prefix after the verify and after the signing command.
        /// </summary>
        public string CmRs;

        static readonly byte[] AID_SIG = new Byte[] { 0xA0, 0x00, 0x00, 0x01, 0x18, 0x45, 0x43 };
        static readonly byte[] AID_DEC = new Byte[] { 0xA0, 0x00, 0x00, 0x01, 0x18, 0x45, 0x4E };
        static readonly byte[] DF_SIG = new Byte[] { 0xDF, 0x70 };
        static readonly byte[] DF_DEC = new Byte[] { 0xDF, 0x71 };
        static readonly byte[] EF_C_CH_DS = new Byte[] { 0xC0, 0x02 };
        static readonly byte[] EF_CIN_CSN = new Byte[] { 0xD0, 0x01 };
        static readonly byte[] MASTER_FILE = new Byte[] { 0x3F, 0x00 };
        static readonly byte[] TLV = new Byte[] { 0x84, 0x01, 0x88, 0x80, 0x01, 0x44 };

        /// <summary>
        /// The fixed command APDUs are parsed from hex text once, when the type is initialized;
        /// APDU_READBINARY is changed at run time by ReadCertificateFromCard.
        /// </summary>
        public static readonly byte[] APDU_GETDATA_CARDOSVERSION = "00ca018202".ToByteArray();
        public static readonly byte[] APDU_SERIAL_NO = "00ca018108".ToByteArray();
        public static readonly byte[] APDU_SELECT_QESDF = "00a40804021fff".ToByteArray();
        public static readonly byte[] APDU_SELECT_USER_CERTEF = "00a40804041160c001".ToByteArray();
        public static readonly byte[] APDU_SELECT_CA_CERTEF = "00a408040411606301".ToByteArray();
        public static readonly byte[] APDU_PIN_COUNT = "00200081".ToByteArray();
        public static readonly byte[] APDU_SELECT_USER_CERTEF_AC = new byte[] { 0x00, 0xA4, 0x00, 0x0c, 0xdf, 0x70, 0xc0, 0x02 };
        public static readonly byte[] APDU_MSE = "0022F304".ToByteArray();
        public static readonly byte[] APDU_READBINARY = "00B00000000100".ToByteArray();

        /// <summary>
        /// Built anew on each access from the current ZfPn, so ZfPn must be set first; the 50 form
        /// passes ZfPn through StrHex, while the 53 form puts ZfPn into the hex text as it stands.
        /// </summary>
        public byte[] APDU_PIN_VERIFY_50 => ("002000810c" + ZfPn.StrHex() + "ffffffffffff").ToByteArray();
        public byte[] APDU_PIN_VERIFY_53 => ("002000810826" + ZfPn + "ffffffff").ToByteArray();
        public static readonly byte[] APDUHEADER_PSO_CDS = "002a9e9a".ToByteArray();

        private const string ECC_CURVE = "secp256k1";
        private const string ECDSA = "SHA256withECDSA";
        private const string OID_secp256k1 = "1.3.132.0.10"; // https://www.alvestrand.no/objectid/1.3.132.0.10.html
        private const string OID_ecPublicKey = "1.2.840.10045.2.1"; // https://www.alvestrand.no/objectid/1.2.840.10045.2.1.html

        public enum KeyType
        {
            Rsa,
            Ecdsa
        }

        /// <summary>
        /// Connects in shared mode with any protocol, then creates the IsoReader and the card
        /// wrapper, reads the certificate via Zfd and sets ZfVa either from the wrapper or from the
        /// detected card OS; a null ReaderName leaves ZfSn and ZfVa empty.
        /// </summary>
        public void Asgn(string ReaderName, SCardContext context)
        {

            Name = ReaderName;
            Reader = new SCardReader(context);
            Reader.Connect(Name, SCardShareMode.Shared, SCardProtocol.Any);

            if (Reader.ReaderName == null)
            {
                ZfSn = "";
                ZfVa = "";
            }
            else
            {

                isoReader = new IsoReader(context, Reader.ReaderName, SCardShareMode.Shared, SCardProtocol.Any, false);
                smartCard = CashRegisterSmartCardFactory.createInstance(isoReader);

                SCardReaderState state = Reader.CurrentContext.GetReaderStatus(Reader.ReaderName);
                // Pci is set before Zfd because raw-path reads pass it to Reader.Transmit.
                Pci = SCardPCI.GetPci(Reader.ActiveProtocol);
                Zfd();

                if (!smartCard.Hdl())
                {
                    byte[] r = TransmitApdu(APDU_GETDATA_CARDOSVERSION, null);
                    // A card that answers with a status word alone keeps CardOs 0.
                    if ((r.Length >= 2) && (r[0]==0xC9) && (r[1]==0x03))
                        CardOs = 53;
                    else if ((r.Length >= 2) && (r[0] == 0xC9) && (r[1] == 0x01))
                        CardOs = 50;

                    ZfVa = "GlobalTrust OS";
                    // Any CardOs other than 50, including 0, gets the 53 suffix.
                    if (CardOs == 50)
                        ZfVa += "50";
                    else
                        ZfVa += "53";
                }
                else
                {
                    ZfVa = smartCard.ZfVa(null);
                }

            }

        }


        /// <summary>
        /// Layout: the four header bytes, three length bytes with the data length in the last one,
        /// the data, then two trailing bytes. A 32-byte hash gives 4 + 3 + 32 + 2 = 41 bytes. The
        /// length is one byte, so the data must not exceed 255 bytes.
        /// </summary>
        public static byte[] PsoCdsApdu(byte[] sigData)
        {
            var apdu = new byte[APDUHEADER_PSO_CDS.Length + 3 + sigData.Length + 2];
            Array.Copy(APDUHEADER_PSO_CDS, 0, apdu, 0, APDUHEADER_PSO_CDS.Length);
            Array.Copy(new byte[] { 0x00, 0x00, (byte)sigData.Length }, 0, apdu, APDUHEADER_PSO_CDS.Length, 3);
            Array.Copy(sigData, 0, apdu, APDUHEADER_PSO_CDS.Length + 3, sigData.Length);
            Array.Copy(new byte[] { 0x01, 0x02 }, 0, apdu, APDUHEADER_PSO_CDS.Length + 3 + sigData.Length, 2);
            return apdu;
        }


        /// <summary>
        /// Zsn reads the certificate anew on each call and stores its serial number as hex text in
        /// ZfSn.
        /// </summary>
        public void Zsn()
        {
            var c = ReadCertificateFromCard(APDU_SELECT_USER_CERTEF);
            ZfSn = c.SerialNumber.ToByteArray().ToHexString();
        }

        /// <summary>
        /// PlKy becomes base64 of the DER-encoded SubjectPublicKeyInfo for the certificate's key.
        /// </summary>
        public void Plk()
        {
            var c = ReadCertificateFromCard(APDU_SELECT_USER_CERTEF);
            var key = c.GetPublicKey();
            var publicKeyBytes = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded();
            PlKy = Convert.ToBase64String(publicKeyBytes);
        }

        /// <summary>
        /// ZfDa and ZfSn are cleared before the read, so a failed or null read leaves no values
        /// from an earlier card; ZfDa is the base64 DER certificate.
        /// </summary>
        public void Zfd()
        {
            ZfDa = "";
            ZfSn = "";
            var c = ReadCertificateFromCard(APDU_SELECT_USER_CERTEF);
            if (c != null)
            {
                ZfDa = Convert.ToBase64String(c.GetEncoded());
                ZfSn = c.SerialNumber.ToByteArray().ToHexString();
            }
        }

        /// <summary>
        /// Re-reads the certificate and compares its serial with the stored ZfSn, ignoring case.
        /// Any exception, including one from a null ZfSn, gives the query error text. Returns true
        /// only when Err stayed empty.
        /// </summary>
        public bool ZfOk()
        {
            Err = "";
            try
            {
                var c = ReadCertificateFromCard(APDU_SELECT_USER_CERTEF);
                if (ZfSn.ToUpper() != c.SerialNumber.ToByteArray().ToHexString().ToUpper())
                {
                    Err = "Falsches Zertifikat im Reader";
                }
            }
            catch
            {
                Err = "Fehler bei der Zertifikatsabfrage";
            }


            return (Err == "");
        }

        /// <summary>
        /// Always signs as ECDSA over the UTF-8 bytes, and SgWt is base64 of the card's answer as
        /// received. PnEr carries the PIN only when Sign left an Err starting with "Pin", which the
        /// raw path sets after a failed verify.
        /// </summary>
        public void Sig(string Data)
        {
            KeyType keyType = KeyType.Ecdsa;
            var data = Encoding.UTF8.GetBytes(Data);
            var rs = Sign(data, keyType);
            SgWt = Convert.ToBase64String(rs);
            PnEr = null;
            if (Err.StartsWith("Pin"))
                PnEr = ZfPn;
        }

        /// <summary>
        /// Hashes with SHA-256, then wraps the hash in a DER DigestInfo for RSA or sends the bare
        /// hash for ECDSA. The wrapper path passes the bare hash in both cases and returns an empty
        /// array when the wrapper reports an error.
        /// </summary>
        public byte[] Sign(byte[] data, KeyType keyType = KeyType.Rsa)
        {
            var sha256 = new SHA256Managed();
            var sha256Data = sha256.ComputeHash(data);


            byte[] sigData = null;

            if (keyType == KeyType.Rsa)
            {
                DigestInfo di = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), sha256Data);
                sigData = di.GetDerEncoded();
            }
            else if (keyType == KeyType.Ecdsa)
            {
                sigData = sha256Data;
            }

            byte[] R;
            if (smartCard.Hdl())
            {
                Err = "";
                R = smartCard.Sign(ZfPn, sha256Data);
                if (smartCard.Err() != "")
                {
                    Err = smartCard.Err();
                    R = new byte[0];
                }
            }
            else
            {
                var psoCdsApdu = PsoCdsApdu(sigData);

                // Raw-path order: select, PIN counter query, verify for a known CardOs, MSE for
                // RSA only, then the signing APDU; with CardOs 0 no verify is sent, so the "90"
                // check reads the PIN counter reply.
                TransmitApdu(APDU_SELECT_QESDF, "select");
                TransmitApdu(APDU_PIN_COUNT, "pinCount");
                Err = "";
                if (CardOs == 50)
                    TransmitApdu(APDU_PIN_VERIFY_50, "verify");
                else if (CardOs == 53)
                    TransmitApdu(APDU_PIN_VERIFY_53, "verify");

                if (!CmRs.StartsWith("90"))
                {
                    Err = "Pin Fehler " + CmRs;
                }
                if (keyType == KeyType.Rsa)
                    TransmitApdu(APDU_MSE, "mse");
                // A signature error is recorded only when no PIN error was set, so Err keeps the
                // first failure.
                R = TransmitApdu(psoCdsApdu, "signature");
                if ((Err == "") && !CmRs.StartsWith("90"))
                {
                    Err = "Signatur Fehler " + CmRs;
                }
            }


            return R;
        }


        /// <summary>
        /// Splits the raw signature into two equal halves read as unsigned integers and encodes
        /// them as a DER SEQUENCE of two INTEGERs; a 64-byte input gives two 32-byte values.
        /// </summary>
        public static byte[] DerEncodeSignature(byte[] signature)
        {
            var x = new BigInteger(1, signature.Take(signature.Length / 2).ToArray());
            var y = new BigInteger(1, signature.Skip(signature.Length / 2).ToArray());
            Asn1EncodableVector seq = new Asn1EncodableVector();
            seq.Add(new DerInteger(x));
            seq.Add(new DerInteger(y));
            return new DerSequence(seq).GetDerEncoded();
        }

        /// <summary>
        /// The wrapper path reads the bytes in one call. The raw path selects the file, then reads
        /// block after block until a reply carries no data bytes, and parses the joined bytes.
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate ReadCertificateFromCard(byte[] selectApdu)
        {
            Org.BouncyCastle.X509.X509Certificate cert;
            if (smartCard.Hdl())
            {
                var certBytes = smartCard.ReadCertificateByte();
                var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                cert = certParser.ReadCertificate(certBytes.ToArray());
            }
            else
            {
                TransmitApdu(selectApdu, "select cert");

                var certBytesL = new List<byte>();
                byte pos = 0x00;
                bool moreData = true;

                do
                {
                    // P1 of the static APDU_READBINARY is set to the block counter before each send.
                    APDU_READBINARY[2] = pos;
                    // A reply with only a status word yields an empty array and ends the loop; pos
                    // is a byte, so it wraps after 255.
                    var certBytes = TransmitApdu(APDU_READBINARY, null);
                    if (certBytes.Length > 0)
                    {
                        certBytesL.AddRange(certBytes);
                        moreData = true;
                        pos++;
                    }
                    else
                        moreData = false;


                } while (moreData);

                var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
                cert = certParser.ReadCertificate(certBytesL.ToArray());
            }
            return cert;
        }





        /// <summary>
        /// Receives into a 512-byte buffer, and a PC/SC result other than Success throws
        /// PCSCException. The last two bytes of the returned buffer go into CmRs as hex and the
        /// rest is returned, so callers get only the data part.
        /// </summary>
        public byte[] TransmitApdu(byte[] apdu, string logPrefix)
        {
            byte[] apduResponse = new byte[512];

            // Transmit APDU
            SCardError sCardError = Reader.Transmit(Pci, apdu, ref apduResponse);

            // Check for errors
            if (sCardError != SCardError.Success)
            {
                throw new PCSCException(sCardError, SCardHelper.StringifyError(sCardError));
            }

            // Statuswort der Karte merken
            var cardResponseLength = apduResponse.Length;
            CmRs = apduResponse.Skip(cardResponseLength - 2).Take(2).ToArray().ToHexString();

            // write back amount receivedResponse
            return apduResponse.Take(cardResponseLength - 2).ToArray();
        }




    }
}
