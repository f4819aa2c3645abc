/*
 * Sends single cash register and certificate reports through the FinanzOnline library's rkdb
 * service, each behind a method that takes no arguments and returns a status string. A caller
 * first sets the public fields: the credentials and the Test flag, which every method uses, plus
 * the request fields that the chosen method reads. Each method builds its own
 * FinanzOnlineWebService, logs into the session and then into rkdb, makes one rkdb call, and logs
 * out in reverse order. No connection is kept between calls, so the methods can be called in any
 * order.
 */
using System;

using FinanzOnline;

namespace PRIVALIN
{
    class FonHdl
    {
        /// <summary>
        /// Credentials passed to the FinanzOnlineWebService constructor by every method, together
        /// with HsId and Test.
        /// </summary>
        public string TnId;
        public string User;
        public string Pass;
        public string HsId;

        /// <summary>
        /// Request fields. Each method reads only the ones it passes on, so unused ones may stay
        /// unset: RegZtf reads SeAr, ZfVa and ZfSn, AsfKas reads KsId, GrKs and ErZp, and BelChk
        /// reads only MlDa.
        /// </summary>
        public Int32 SeAr;
        public string ZfSn;
        public Int32 ZfVa;
        public string KsId;
        public string UzKy;
        public DateTime ErZp;
        public RKDB.CashRegisterFailureReason GrKs;
        public RKDB.CertificateFailureReason GrZf;
        public RKDB.TerminationReason GrAk;
        public string MlDa;
        public bool Test;

        /// <summary>
        /// Gives HsId and Test defaults, which a caller can overwrite before any request.
        /// </summary>
        public FonHdl()
        {
            HsId = "ATU00000000";
            Test = false;
        }

        /// <summary>
        /// All eight methods share one result format. Success gives "0/OK", a FinanzOnlineException
        /// gives "&lt;code&gt;/&lt;message&gt;", and any other exception gives "#99/Fehler /
        /// &lt;message&gt;", so the part before the first slash is a status code. Example: an
        /// IOException with message "timeout" gives "#99/Fehler / timeout".
        /// </summary>
        public string RegZtf()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                // The session login comes first and then rkdb; the logouts undo them in reverse
                // order.
                callingWS.session.Login();
                callingWS.rkdb.Login();
                // SeAr and ZfVa are integer codes, turned into library values by RKDB.Device.Find
                // and RKDB.CA.Find before the call.
                callingWS.rkdb.CertificateRegistration(RKDB.Device.Find(SeAr),RKDB.CA.Find(ZfVa),ZfSn);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                // FinanzOnlineException is caught first so that its own code is kept; only other
                // exceptions get the fixed #99 code.
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }
            
            return "0/OK";
        }
        /// <summary>
        /// Reads KsId and UzKy.
        /// </summary>
        public string RegKas()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CashRegisterRegistration(KsId, UzKy);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Reads KsId, the failure reason GrKs and the DateTime ErZp.
        /// </summary>
        public string AsfKas()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CashRegisterFailure(KsId, GrKs, ErZp);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Reads KsId and the termination reason GrAk.
        /// </summary>
        public string AbnKas()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CashRegisterTermination(KsId,GrAk);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Reads ZfSn, the certificate failure reason GrZf and ErZp.
        /// </summary>
        public string AsfZtf()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CertificateFailure(ZfSn, GrZf, ErZp);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Sends MlDa for receipt validation. A "0/OK" result only means that the call raised no
        /// exception, because no return value of the call is read.
        /// </summary>
        public string BelChk()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.ReceiptValidation(MlDa);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Reads KsId and ErZp.
        /// </summary>
        public string WibKas()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CashRegisterResumption(KsId, ErZp);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
        /// <summary>
        /// Reads ZfSn and ErZp.
        /// </summary>
        public string WibZtf()
        {
            FinanzOnlineWebService callingWS = new FinanzOnlineWebService(TnId, User, Pass, HsId, Test);

            try
            {
                callingWS.session.Login();
                callingWS.rkdb.Login();
                callingWS.rkdb.CertificateResumption(ZfSn, ErZp);
                callingWS.rkdb.Logout();
                callingWS.session.Logout();
            }
            catch (FinanzOnlineException e)
            {
                return e.code + "/" + e.Message;
            }
            catch (Exception e)
            {
                return "#99/Fehler / " + e.Message;
            }

            return "0/OK";
        }
    }
}
