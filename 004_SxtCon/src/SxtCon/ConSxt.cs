/*
 * Drives a payment terminal through the SIX TimApi, one request at a time. Transaction decodes a
 * request into a fresh BelDat, then runs Connect, Login and Activate in that order on one Terminal
 * object that is kept between calls. It then runs the requested operation and stores the receipts,
 * card data or error in the BelDat. GetRes serializes that BelDat as the reply, so it must be
 * called after Transaction. Errors in the setup steps are swallowed and show up only in the result
 * fields.
 */
using System;
using SIX.TimApi;
using Util;

namespace SxtCon {
	
	internal class ConSxt {
		private string AktCon = "";
		private BelDat Bel = new BelDat();
	
		private Terminal terminal = null;
		
		public ConSxt() {
		}

		public bool Connect() {
			// The IP address wins over the terminal id. This target is compared with AktCon to
			// detect a switch to another terminal, in which case the old terminal is logged out,
			// disconnected and disposed first.
			string Ziel = (Bel.TmIp.Length > 0? Bel.TmIp : Bel.TmId);
			if ((terminal != null) && (Ziel != AktCon)) {
				try{ terminal.Logout(); } catch {}
				try{ terminal.Disconnect(); } catch {}
				try{ terminal.Dispose(); terminal = null; } catch {}
			}

			if (terminal != null) 
				if (terminal.TerminalStatus.ConnectionStatus == SIX.TimApi.Constants.ConnectionStatus.Connected) return true;

			TerminalSettings settings = new TerminalSettings();
			settings.LogDir = Fnc.AppPath();
			settings.IntegratorId = "<integrator-id>";
			if (Bel.TmIp.Length > 0) {
				settings.ConnectionMode = SIX.TimApi.Constants.ConnectionMode.TcpIp;
				settings.ConnectionIPString = Bel.TmIp;
				settings.ConnectionIPPort = Bel.TmPo;
				settings.TerminalId = "";
			} else {
				settings.TerminalId = Bel.TmId;
			}
			AktCon = Ziel;
			settings.Dcc = true;
            // A terminal that still exists but is not connected is reused, so the settings built
            // above only take effect when a new Terminal is created.
            if (terminal == null) {
	            terminal = new Terminal(settings);
            }
			terminal.PosId = "EVVIRIX";
			terminal.UserId = 0;
			terminal.PrintOptions.Cardholder.PrintWidth = Bel.BlBr;
			terminal.PrintOptions.Cardholder.PrintFlags.Add(SIX.TimApi.Constants.PrintFlag.PrintQrcode);
			terminal.PrintOptions.Merchant.PrintWidth = Bel.BlBr;
			terminal.PrintOptions.Merchant.PrintFlags.Add(SIX.TimApi.Constants.PrintFlag.PrintQrcode);
			// Connect errors are ignored, and the method returns true either way.
			try { terminal.Connect(); } catch {}
			
			return true;
		}

		public bool Login() {
			// Begrenzt...
			if (terminal.TerminalStatus.ConnectionStatus == SIX.TimApi.Constants.ConnectionStatus.Connected) return true;
			// Tries to log in up to ten times, one second apart, and returns as soon as the status
			// reads connected. It also returns true after ten failed attempts, so callers cannot
			// tell success from the return value.
			for (int i=1; i<=10; i++) {
				try{ terminal.Login(); } catch {}
				if (terminal.TerminalStatus.ConnectionStatus == SIX.TimApi.Constants.ConnectionStatus.Connected) return true;
				System.Threading.Thread.Sleep(1000);
			}
			return true;
		}

		public bool Activate() {
			try{ terminal.Activate(); } catch {}
			return true;
		}
	
		public bool Dispose() {
			if (terminal != null) {
				try{ terminal.Logout(); } catch {}
				try{ terminal.Disconnect(); } catch {}
				System.Threading.Thread.Sleep(1000);
				try{ terminal.Dispose(); } catch {}
				// TimApiDispose is a static library cleanup, called after this instance has been
				// released.
				Terminal.TimApiDispose();
				terminal = null;
			}
			return true;
		}
	
		public bool Activate3() {
			return true;
		}
	
		public void Transaction(string Dat) {
			try{
				Bel = new BelDat(); // jede Transaktion beginnt ohne Ergebnis der vorigen
				// A wrong version or a packet that is too short throws here and is caught below as
				// error 9999 with the exception message.
				Bel.ReadDat(Dat);

				Connect();
				Login();
				Activate();
				
				try {
					TransactionResponse resp = null;
					BalanceResponse bres = null;
					
					// TrTy selects the operation: 1 is a purchase, 2 is a refund of the
					// transaction whose sequence number arrives in TrGn, 3 is a deposit, and 4 is
					// a balance query. Any other value leaves resp and bres null, so the reply
					// keeps the default error 1.
					if (Bel.TrTy == 1) { // Zahlung
						TransactionData ttyp1 = new TransactionData();
						ttyp1.DccAllowed = true;
						TransactionRequest request1 = new TransactionRequest();
						request1.Amount = new Amount(Bel.TrBt, Bel.TrWh);
						request1.TransactionData = ttyp1;	
						// Only version 2 requests can fill MuAi; when present, it is passed on as
						// a transaction merchant option.
						if (Bel.MuAi != "") {
							MerchantOption merchOption = new MerchantOption(SIX.TimApi.Constants.MerchantOptionType.TransactionOption, Bel.MuAi);
							request1.MerchantOptions.Add(merchOption);
						}
						resp = terminal.Transaction(SIX.TimApi.Constants.TransactionType.Purchase, request1);
					}
					if (Bel.TrTy == 2) { // Rückbuchung
						TransactionRequest request2 = new TransactionRequest();
						request2.Amount = new Amount(Bel.TrBt, Bel.TrWh);	
						TransactionData trans = new TransactionData();
						trans.TransSeq = Bel.TrGn;
						request2.TransactionData = trans;
	        			resp = terminal.Transaction(SIX.TimApi.Constants.TransactionType.Refund, request2);
					}
					if (Bel.TrTy == 3) { // SEPA Mandat
						TransactionData trans = new TransactionData();
						trans.DccAllowed = true;
						trans.TrxOriginalDate = System.DateTime.Today;	
						TransactionRequest request = new TransactionRequest();
						request.Amount = new Amount(Bel.TrBt, Bel.TrWh);
						request.TransactionData = trans;	
						if (Bel.MuAi != "") {
							MerchantOption merchOption = new MerchantOption(SIX.TimApi.Constants.MerchantOptionType.TransactionOption, Bel.MuAi);
							request.MerchantOptions.Add(merchOption);
						}
						resp = terminal.Transaction(SIX.TimApi.Constants.TransactionType.Deposit, request);
	        		}
	      			if (Bel.TrTy == 4) { // Kontostand
	       				try{ terminal.Deactivate(); } catch {}
	       				bres = terminal.Balance();
	      			}

					if (resp != null) {
						Bel.ErCd = 0;
						Bel.ErTx = "";
						Bel.KdBl = Fnc.NullStr(resp.PrintData.CardholderReceipt);
						Bel.HdBl = Fnc.NullStr(resp.PrintData.MerchantReceipt);
						// The card fields and the paid flag TrKp=1 are set only when the response
						// carries card data; otherwise they keep their empty defaults.
						if (resp.CardData != null) {
							Bel.TrKn = Fnc.NullStr(resp.CardData.CardNumber);
							Bel.TrKa = Fnc.NullStr(resp.CardData.CardExpiryDate.ToString());
							Bel.TrKp = 1;
							Bel.TrKt = Fnc.NullStr(resp.CardData.TenderName);
						}
					}
					if (bres != null) {
						Bel.ErCd = 0;
						Bel.ErTx = "";
						Bel.KdBl = Fnc.NullStr(bres.PrintData.CardholderReceipt);
						Bel.HdBl = Fnc.NullStr(bres.PrintData.MerchantReceipt);
						Bel.TrKn = "";
						Bel.TrKa = "";
						Bel.TrKp = 0;
						Bel.TrKt = "";
					}
				} catch (TimException tex) {
					// A TimException passes its result code through as ErCd, which keeps it apart
					// from the 9999 used for every other exception.
					Bel.ErCd = Convert.ToInt32(tex.ResultCode);
					Bel.ErTx = Fnc.NullStr(tex.ErrorMessage);
				}
			}
			catch (Exception ex) {
				Bel.ErCd = 9999;
				Bel.ErTx = Fnc.NullStr(ex.Message);
			}

		}
		
		public string GetRes() {
			return Bel.WriteDat();
		}
	}
}
