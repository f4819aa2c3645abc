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
			if (Dat[DsVer] == "2") MuAi = Dat[DsAi];
		}

		public string WriteDat() {
			int DsEc = 0;
			int DsHb = 1;
			int DsTm = 2;
			int DsTp = 3;
			int DsTl = 4;
			int DsWh = 5;
			int DsKn = 6;
			int DsKa = 7;
			int DsKp = 8;

			string[] Dat = new string[9];
			
			Dat[DsEc] = "1";
			Dat[DsHb] = Fnc.StrI(ErCd);
			Dat[DsTm] = Fnc.StrHex(ErTx);
			Dat[DsTp] = Fnc.StrHex(HdBl);
			Dat[DsTl] = Fnc.StrHex(KdBl);

			Dat[DsWh] = Fnc.StrHex(TrKn);
			Dat[DsKn] = Fnc.StrHex(TrKa);
			Dat[DsKa] = Fnc.StrI(TrKp);
			Dat[DsKp] = Fnc.StrHex(TrKt);

			return Fnc.ArDatPkt(Dat);
		}
		
	}
}
