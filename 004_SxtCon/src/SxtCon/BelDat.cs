/*
 * Holds one terminal request and its result. ReadDat fills the request fields from an incoming
 * field packet, the caller sets the result fields, and WriteDat packs those results into a new
 * packet. The result fields start as error 1 with a generic text, so a result that is never filled
 * in still reports a failure.
 */
using System;
using Util;

namespace SxtCon {
	internal class BelDat {
		public string TmId;
		public string TmPw;
		public string TmIp;
		public int TmPo;
		public decimal TrBt;
		public int TrTy;
		public string TrWh;
		public string TrGn;
		public int BlBr;
		public string MuAi;

		public int ErCd = 1;
		public string ErTx = "Unbekannter Fehler";
		public string HdBl = "";
		public string KdBl = "";
		public string TrKn = ""; // Karten-Daten 1, falls bezahlt
		public string TrKa = ""; // Karten-Daten 2, falls bezahlt
		public int    TrKp = 0;  // Bezahlt ja=1, nein=0
		public string TrKt = "";

		public BelDat() {
		}

		public void ReadDat(string Buf) {
			string[] Dat = new string[0];
			int DsVer = 0;
			int DsTm = 1;
			int DsTp = 2;
			int DsIp = 3;
			int DsPo = 4;
			int DsTb = 6;
			int DsTa = 5;
			int DsTw = 7;
			int DsBu = 8;
			int DsBb = 9;
			int DsTg = 10;
			int DsBl = 11;
			int DsAi = 12;

			Fnc.ArPktDat(ref Dat, Buf);
			// Field 0 is the record version, which is separate from the packet's own prefix. Any
			// value other than "1" or "2" throws before any field is read.
			if ((Dat[DsVer] !="1")&&(Dat[DsVer] !="2")) throw new Exception("Falsche Datenpaketversion");

			TmId = Dat[DsTm];
			TmPw = Dat[DsTp];
			TmIp = Dat[DsIp];
			TmPo = Fnc.ValI(Dat[DsPo]);
			TrBt = Fnc.ValD(Dat[DsTb]);
			TrWh = Dat[DsTw];
			TrTy = Fnc.ValI(Dat[DsTa]);
			TrGn = Dat[DsTg];
			BlBr = Fnc.ValI(Dat[DsBl]);
			MuAi = "";
			// A version 1 record needs at least 12 fields and a version 2 record at least 13,
			// otherwise the array index throws.
			if (Dat[DsVer] == "2") MuAi = Dat[DsAi];
		}

		public string WriteDat() {
			int DsVer = 0;
			int DsEc = 1;
			int DsEt = 2;
			int DsHb = 3;
			int DsKb = 4;
			int DsKn = 5;
			int DsKa = 6;
			int DsKp = 7;
			int DsKt = 8;

			string[] Dat = new string[9];
			
			Dat[DsVer] = "1";
			Dat[DsEc] = Fnc.StrI(ErCd);
			// Text fields are hex encoded, so receipts with line breaks or any other bytes stay
			// inside their field. Codes are sent as plain decimal.
			Dat[DsEt] = Fnc.StrHex(ErTx);
			Dat[DsHb] = Fnc.StrHex(HdBl);
			Dat[DsKb] = Fnc.StrHex(KdBl);

			Dat[DsKn] = Fnc.StrHex(TrKn);
			Dat[DsKa] = Fnc.StrHex(TrKa);
			Dat[DsKp] = Fnc.StrI(TrKp);
			Dat[DsKt] = Fnc.StrHex(TrKt);

			return Fnc.ArDatPkt(Dat);
		}
		
	}
}
