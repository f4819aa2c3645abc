/*
 * Drives one card type over ISO 7816 APDUs through the base class's send helpers. To sign, it
 * selects the signature directory, sets the security environment, verifies a PIN, hands over a
 * precomputed SHA-256 hash and reads back the signature. It also reads certificate data and an
 * identification value from card files. The first status error of a signing run is kept in LsErr
 * and read through Err(), and Sign still returns whatever data the card sent. SignWithoutSelection
 * depends on an earlier PrepareSignature on the same card, since it neither selects nor sets the
 * environment.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cashregister;
using System.Numerics;



using PCSC.Iso7816;

namespace Cashregister.Smartcard
{
    class SmardCard_ACOS : AbstractCashRegisterSmardCard
    {

        /// <summary>
        /// The base constructor receives the reader and the handle flag; applicationsMissing
        /// returns false, so construction does not throw here.
        /// </summary>
        public SmardCard_ACOS(IsoReader toSet, Boolean SetHandle) : base(toSet, SetHandle)
        {
            if (applicationsMissing())
            {
                throw new Exception("Wrong card");
            }
  

        }

        public override void PrepareSignature()
        {
            SendSelectFID(DF_SIG);
            // MANAGE SECURITY ENVIRONMENT (INS 0x22) with the TLV below chooses key and algorithm;
            // it is sent after the select so it refers to the signature directory.
            SendCase3APDU(isoReader, 0x00, 0x22, 0x41, 0xB6, TLV);
        }

        public override Byte[] Sign(String pin, Byte[] SHA256HASH)
        {
            // LsErr is cleared first so an error left from an earlier call is not reported for
            // this one. Each later check writes LsErr only while it is still empty, so only the
            // first failure is kept.
            LsErr = "";
            Byte[] PIN = CashRegisterUtil.GetFormat1PIN(pin);
            PrepareSignature();
            var verifyPin = SendCase3APDU(isoReader, 0x00, 0x20, 0x00, 0x81, PIN);
            // The status word is formatted as hex: 0x9000 gives '9000' and passes the prefix test,
            // while 0x6982 gives '6982' and fails it.
            CmRsp = verifyPin.StatusWord.ToString("X");
            if (!CmRsp.StartsWith("90"))
            {
                LsErr = "Pin Fehler " + CmRsp;
            }

            // PERFORM SECURITY OPERATION (INS 0x2A) hands the hash to the card; this runs even
            // after a failed PIN check, so the card's own status decides the outcome.
            var psoHash = SendCase3APDU(isoReader, 0x00, 0x2A, 0x90, 0x81, SHA256HASH);
            CmRsp = psoHash.StatusWord.ToString("X");
            if (LsErr == "" && !CmRsp.StartsWith("90"))
            {
                LsErr = "Signatur Fehler " + CmRsp;
            }
            
            // Le 0x00 requests the card's full response; the data is returned even when LsErr is
            // set, so callers must check Err().
            Response response = SendCase2APDU(isoReader, 0x00, 0x2A, 0x9E, 0x9A, 0x00);
            CmRsp = response.StatusWord.ToString("X");
            if (LsErr == "" && !CmRsp.StartsWith("90"))
            {
                LsErr = "Signatur Fehler " + CmRsp;
            }
            return response.GetData();

        }

        /// <summary>
        /// Sends the same PIN, hash and signature commands as Sign, but without selecting, without
        /// setting the environment and without status checks; LsErr is not touched.
        /// </summary>
        public override Byte[] SignWithoutSelection(String pin, Byte[] SHA256HASH)
        {

            Byte[] PIN = CashRegisterUtil.GetFormat1PIN(pin);
            SendCase3APDU(isoReader, 0x00, 0x20, 0x00, 0x81, PIN);
            SendCase3APDU(isoReader, 0x00, 0x2A, 0x90, 0x81, SHA256HASH);
            return SendCase2APDU(isoReader, 0x00, 0x2A, 0x9E, 0x9A, 0x00).GetData();

        }


        public override String ReadCertificateSerialDecimal()
        {
            // Decimal and hex forms come from the same serial read from the signature certificate
            // file.
            return GetCertificateSerial(DF_SIG, EF_C_CH_DS).ToString();

        }





        public override String ReadCertificateSerialHex()
        {
            return GetCertificateSerial(DF_SIG, EF_C_CH_DS).ToString("X");
        }


        public override X509Certificate2 ReadCertificate()
        {
            return GetCertificate(DF_SIG, EF_C_CH_DS);
        }


        public override Byte[] ReadCertificateByte()
        {
            return GetCertificateByte(DF_SIG, EF_C_CH_DS);
        }

        public override String ReadCIN()
        {
            SendSelectFID(DF_DEC);
            // READ BINARY (INS 0xB0) after selecting the decryption directory; the bytes are
            // returned as a hex string.
            Response response = SendCase2APDU(isoReader, 0x00, 0xB0, 0x86, 0x00, 0x00);
            return CashRegisterUtil.ByteArrayToHexString(response.GetData());
        }


        public override Boolean Hdl()
        {
            return Handle;
        }

        /// <summary>
        /// Combined getter and setter: a null argument leaves ZfVaInfo unchanged and only returns
        /// it.
        /// </summary>
        public override String ZfVa(String Set)
        {
            if (Set != null) ZfVaInfo = Set;
            return ZfVaInfo;
        }


        public override String Err()
        {
            return LsErr;
        }






        // **********************************************************************************
        // private
        // **********************************************************************************
        // Applikationsname Signatur
        private static readonly Byte[] AID_SIG = { 160, 0, 0, 1, 24, 69, 67 };
        // Applikationsname Verschlüsselung
        private static readonly Byte[] AID_DEC = { 160, 0, 0, 1, 24, 69, 78 };
        // Zertifikate Signatur
        private static readonly Byte[] DF_SIG = { 223, 112 };
        // Zertifikate Verschlüsselung
        private static readonly Byte[] DF_DEC = { 223, 113 };
        // Signatur
        private static readonly Byte[] EF_C_CH_DS = { 192, 02 };
        // Verschlüsselung
        private static readonly Byte[] EF_CIN_CSN = { 208, 01 };
        // Master
        private static readonly Byte[] MASTER_FILE = { 63, 00 };


        // 84DO - Key selection
        // 01 - RSA Identifier
        // 88 - 4096-Bit 
        // 80DO - Algorithm selection
        // 01 - RSA Identifier
        // 44 - PKCS#1 v1.5/SHA-256
        private static readonly Byte[] TLV = { 0x84, 0x01, 0x88, 0x80, 0x01, 0x44 };


        private Boolean applicationsMissing()
        {
            return false;

        }





    }
}
