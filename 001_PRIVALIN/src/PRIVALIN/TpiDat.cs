/*
 * Holds the fields of one request and a growable array of TpiRec records. ReadDat fills the
 * request fields from an incoming packet whose first field must be version '1'. WriteDat packs the
 * basket id and the basket into a response packet and then empties the basket, so each basket is
 * sent once. ReadVoucherLink rebuilds the basket from a JSON document, one record per voucher.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using static Util.Fnc;

namespace PRIVALIN
{
    public class TpiDat
    {
        public String TpUrl;
        public String BasketId;
        public String ShortcutOrEan;
        public String OperatorId;
        public String RetailerTransactionId;
        public bool CommitBasket;
        public int VoucherWait;
        public int Pos;   // Basket.Last
        public String PrintVoucher = "";
        public TpiRec[] Basket = new TpiRec[0];   // Shopping Cart

        public TpiDat()  // constructor
        {
            TpUrl = "";
            BasketId = "";
            ShortcutOrEan = "";
            OperatorId = "";
            RetailerTransactionId = "";
            CommitBasket = false;
            VoucherWait = 0;
        }

        /// <summary>
        /// Grows the array by one and points Pos at the new record, so callers fill Basket[Pos]
        /// right after; each call copies the whole array.
        /// </summary>
        public void Add()
        {
            Array.Resize(ref Basket, Basket.Length + 1);
            Basket[Basket.Length - 1] = new TpiRec();
            Pos = Basket.Length - 1;
        }

        public void Clr()
        {
            // Pos keeps its old value, so it must not be used until the next Add.
            Array.Resize(ref Basket, 0);
        }

        /// <summary>
        /// Each record becomes a six-field packet in the order ProductNumber, Description,
        /// Quantity, Amount, VATRate, Pid, and the list of record packets is then packed again as
        /// one field. Decimals use the current culture, so 1.5 may be written as '1,5'.
        /// </summary>
        public String BelPkt(TpiRec[] Dat)   // write Data Packet
        {
            String[] F = new String[Dat.Length];
            String[] P = new String[6];

            for (int n = 0; n < Dat.Length; n++)
            {
                P[0] = Dat[n].ProductNumber;
                P[1] = Dat[n].Description;
                P[2] = Dat[n].Quantity.ToString();
                P[3] = Dat[n].Amount.ToString();
                P[4] = Dat[n].VATRate.ToString();
                P[5] = Dat[n].Pid;
                F[n] = ArDatPkt(P);
            }

            return ArDatPkt(F);
        }

        public void ReadDat(String Buf)  // read Request Packet
        {
            String[] Pkt = new String[0];
            Int32 Vers = 0;
            Int32 idxTpUrl = 1;
            Int32 idxBasketId = 2;
            Int32 idxOperatorId = 3;
            Int32 idxShortcutOrEan = 4;
            Int32 idxCommitBasket = 5;

            ArPktDat(ref Pkt, Buf);
            // Only version '1' is accepted. Fields 1 to 5 are then read by position, and
            // CommitBasket is true only for the exact text '1'.
            if (!Pkt[Vers].Equals("1")) throw new Exception("Falsche Datenpaketversion");

            TpUrl = Pkt[idxTpUrl];
            BasketId = Pkt[idxBasketId];
            OperatorId = Pkt[idxOperatorId];
            ShortcutOrEan = Pkt[idxShortcutOrEan];
            CommitBasket = Pkt[idxCommitBasket] == "1";

        }

        public String WriteDat()  // build Response Packet
        {
            Int32 idxVers = 0;
            Int32 idxBasketId = 1;
            Int32 idxBasket = 2;
            String[] Pkt = new String[3];

            Pkt[idxVers] = "1";
            Pkt[idxBasketId] = BasketId;
            Pkt[idxBasket] = BelPkt(Basket);
            // The basket is cleared after packing, so a second WriteDat without new records sends
            // an empty basket.
            Clr();

            return ArDatPkt(Pkt);
        }

        /// <summary>
        /// Replaces the basket with one record per voucher, storing only the link in ProductNumber.
        /// A missing basketItems or vouchers key makes the loop throw.
        /// </summary>
        public void ReadVoucherLink(String json)
        {
            Clr();
            JObject o = (JObject)JsonConvert.DeserializeObject(json);
            // Two basket items with two vouchers each give four records.
            foreach (JToken rv in o["basketItems"])
                foreach (JToken v in rv["vouchers"])
                {
                    Add();
                    Basket[Pos].ProductNumber = (String)v["link"];
                }
        }
    }
}
