// Schlichter Ersatz für das SDK des SIX-Zahlungsterminals (SIX.TimApi): ein Terminal ohne Gerät,
// nur mit dem, was ConSxt aufruft. Zahlung, Rückbuchung und Einzahlung bekommen eine laufende
// Nummer, einen Kunden- und einen Händlerbeleg in PrintWidth Spalten und die Daten einer Testkarte;
// eine Rückbuchung einer Nummer, die das Terminal nicht vergeben hat, wird mit TimException abgelehnt;
// Balance listet die Summen seit dem letzten Abschluss und beginnt sie neu.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SIX.TimApi.Constants;

namespace SIX.TimApi.Constants {
	public enum ConnectionMode { TcpIp }
	public enum ConnectionStatus { Disconnected, Connected }
	public enum PrintFlag { PrintQrcode }
	public enum MerchantOptionType { TransactionOption }
	public enum TransactionType { Purchase, Refund, Deposit }
	public enum ResultCode { TrxNotFound = 2101 }
}

namespace SIX.TimApi {
	public class TerminalSettings {
		public string LogDir, IntegratorId, ConnectionIPString, TerminalId;
		public int ConnectionIPPort;
		public bool Dcc;
		public ConnectionMode ConnectionMode;
	}

	public class TerminalStatus {
		public ConnectionStatus ConnectionStatus;
	}

	public class PrintFormat {
		public int PrintWidth;
		public List<PrintFlag> PrintFlags = new List<PrintFlag>();
	}

	public class PrintOptions {
		public PrintFormat Cardholder = new PrintFormat(), Merchant = new PrintFormat();
	}

	public class Amount {
		internal decimal Wert;
		internal string Whg;
		public Amount(decimal value, string currency) {
			Wert = value;
			Whg = currency;
		}
	}

	public class MerchantOption {
		public MerchantOption(MerchantOptionType type, string value) {
		}
	}

	public class TransactionData {
		public bool DccAllowed;
		public string TransSeq;
		public DateTime TrxOriginalDate;
	}

	public class TransactionRequest {
		public Amount Amount;
		public TransactionData TransactionData;
		public List<MerchantOption> MerchantOptions = new List<MerchantOption>();
	}

	public class PrintData {
		public string CardholderReceipt, MerchantReceipt;
	}

	public class CardData {
		public string CardNumber, CardExpiryDate, TenderName;
	}

	public class TransactionResponse {
		public PrintData PrintData;
		public CardData CardData;
	}

	public class BalanceResponse {
		public PrintData PrintData;
	}

	public class TimException : Exception {
		public ResultCode ResultCode;
		public string ErrorMessage;
		public TimException(ResultCode code, string text) : base(text) {
			ResultCode = code;
			ErrorMessage = text;
		}
	}

	public class Terminal : IDisposable {
		public string PosId;
		public int UserId;
		public TerminalStatus TerminalStatus = new TerminalStatus();
		public PrintOptions PrintOptions = new PrintOptions();
		private const string Karte = "************0019";
		private int Seq;
		private SortedDictionary<string, decimal[]> Sum = new SortedDictionary<string, decimal[]>();

		/// <summary>
		/// The settings are ignored and no device is reached. The SDK's Terminal uses them to
		/// connect to the payment terminal they name.
		/// </summary>
		public Terminal(TerminalSettings settings) {
		}

		public void Connect() { TerminalStatus.ConnectionStatus = ConnectionStatus.Connected; }
		public void Login() { TerminalStatus.ConnectionStatus = ConnectionStatus.Connected; }
		public void Logout() { }
		public void Disconnect() { TerminalStatus.ConnectionStatus = ConnectionStatus.Disconnected; }
		public void Activate() { }
		public void Deactivate() { }
		public void Dispose() { }
		public static void TimApiDispose() { }

		/// <summary>
		/// Every purchase and deposit succeeds at once with the same test card, whatever the
		/// amount. A refund fails only when TransSeq is not a number from 1 to the last one issued
		/// here. The SDK's terminal waits for a card and the host and can decline. For example,
		/// after two transactions a refund of "3" or "x" is refused, and one of "2" is accepted.
		/// </summary>
		public TransactionResponse Transaction(TransactionType type, TransactionRequest req) {
			if (type == TransactionType.Refund) {
				int.TryParse(req.TransactionData.TransSeq, out int alt);
				if (alt < 1 || alt > Seq) throw new TimException(ResultCode.TrxNotFound, "Transaction " + req.TransactionData.TransSeq + " not found");
			}
			string nr = (++Seq).ToString(), bt = Betrag(req.Amount.Wert), k = type + " " + req.Amount.Whg;
			if (!Sum.ContainsKey(k)) Sum[k] = new decimal[2];
			Sum[k][0]++;
			Sum[k][1] += req.Amount.Wert;
			string[] z = { type.ToString(), "", "Amount|" + req.Amount.Whg + " " + bt, "Trx Seq|" + nr, "Card|" + Karte };
			return new TransactionResponse {
				PrintData = new PrintData { CardholderReceipt = Beleg(PrintOptions.Cardholder, "Cardholder", z), MerchantReceipt = Beleg(PrintOptions.Merchant, "Merchant", z) },
				CardData = new CardData { CardNumber = Karte, CardExpiryDate = "12/30", TenderName = "Test Card" }
			};
		}

		public BalanceResponse Balance() {
			List<string> z = new List<string> { "Balance", "" };
			foreach (KeyValuePair<string, decimal[]> s in Sum) z.Add(s.Key + " " + s.Value[0] + "x|" + Betrag(s.Value[1]));
			Sum.Clear();
			return new BalanceResponse { PrintData = new PrintData { CardholderReceipt = Beleg(PrintOptions.Cardholder, "Cardholder", z.ToArray()), MerchantReceipt = Beleg(PrintOptions.Merchant, "Merchant", z.ToArray()) } };
		}

		private static string Betrag(decimal b) {
			return b.ToString("0.00", CultureInfo.InvariantCulture);
		}

		// Zeile "Links|Rechts": rechts bündig auf PrintWidth; sonst mittig.
		private static string Beleg(PrintFormat f, string kopf, string[] zeilen) {
			StringBuilder sb = new StringBuilder();
			foreach (string l in new[] { kopf }.Concat(zeilen)) {
				string[] t = l.Split('|');
				sb.Append(t.Length > 1 ? t[0] + t[1].PadLeft(Math.Max(0, f.PrintWidth - t[0].Length)) : l.PadLeft((f.PrintWidth + l.Length) / 2)).Append("\r\n");
			}
			return sb.ToString();
		}
	}
}
