/*
 * Wraps two remote services behind one object that holds account, user, password, producer and a
 * test flag. Session logs in and stores the returned session id. RKDB reads that id from the
 * shared owner on every request, so Session.Login must succeed before any RKDB call, and
 * RKDB.Login opens its own channel. Each public RKDB operation builds one action record, Request
 * wraps it in a single-item packet, and VerifyResponse turns any nonzero message code or
 * unsuccessful verification into a FinanzOnlineException. Device and CA are closed sets of
 * instances looked up by number.
 */
using System;
using System.Collections.Generic;

namespace FinanzOnline
{
    public class FinanzOnlineWebService
    {

        public readonly string account;
        public readonly string user;
        public readonly string password;
        public readonly string producer;
        public readonly bool test;
        public readonly Session session;
        public readonly RKDB rkdb;

        /// <summary>
        /// Session and RKDB both keep this instance, so they share its credentials and test flag
        /// for their whole lifetime.
        /// </summary>
        public FinanzOnlineWebService(string account, string user, string password, string producer, bool test)
        {
            this.account = account;
            this.user = user;
            this.password = password;
            this.producer = producer;
            this.test = test;
            this.session = new Session(this);
            this.rkdb = new RKDB(this);
        }

    }

    public class Session
    {

        private readonly FinanzOnlineWebService fo;
        private readonly PRIVALIN.FOS.sessionServicePortClient remote;

        /// <summary>
        /// Set only by Login; it stays null until then, and RKDB sends whatever value it holds.
        /// </summary>
        public String id { get; internal set; }

        public Session(FinanzOnlineWebService fo)
        {
            this.fo = fo;
            this.remote = new PRIVALIN.FOS.sessionServicePortClient();
        }

        /// <summary>
        /// Transport and client errors are wrapped with code '#01'. A nonzero return code is thrown
        /// afterwards with that code and the service's message, outside the try, so it is not
        /// wrapped a second time.
        /// </summary>
        public void Login()
        {
            var rc = 0;
            string msg;
            try
            {
                remote.Open();
                this.id = remote.login(fo.account, fo.user, fo.password, fo.producer, out rc, out msg);
            }
            catch (Exception e)
            {
                throw new FinanzOnlineException("#01", "Fehler beim Login / " + e.Message); 
            }

            if (rc != 0)
            {
                throw new FinanzOnlineException(rc.ToString(), msg);
            }
        }

        /// <summary>
        /// Close runs before the return code is checked, so the channel is closed even when logout
        /// is rejected; if the logout call itself throws, Close is skipped and the finalizer
        /// handles it.
        /// </summary>
        public void Logout()
        {
            string msg;
            var rc = remote.logout(fo.account, fo.user, this.id, out msg);
            remote.Close();

            if (rc != 0)
            {
                throw new FinanzOnlineException(rc.ToString(), msg);
            }
        }

        ~Session()
        {
            // A faulted channel cannot be closed, only aborted; an exception here would end the
            // process.
            try
            {
                remote.Close();
            }
            catch
            {
                remote.Abort();
            }
        }

    }

    public class RKDB
    {

        private readonly FinanzOnlineWebService fo;
        private readonly PRIVALIN.FORKS.rkdbServicePortClient remote;

        /// <summary>
        /// Created only by FinanzOnlineWebService, which passes itself so that requests can read
        /// its session id.
        /// </summary>
        internal RKDB(FinanzOnlineWebService fo)
        {
            this.fo = fo;
            this.remote = new PRIVALIN.FORKS.rkdbServicePortClient();
        }

        /// <summary>
        /// Only opens the client channel; authentication comes from the session id sent with each
        /// request.
        /// </summary>
        public void Login()
        {
            remote.Open();
        }

        //Request helper method	
        private void Request(object action)
        {

            // Builds the envelope for one action. tid, benid and id come from the owner, while
            // paket_nr and each action's satznr are fixed at '1', matching the single item in
            // Items. ts_erstellung is the local time of the call.
            var request = new PRIVALIN.FORKS.rkdbRequest();
            {
                request.tid = fo.account;
                request.benid = fo.user;
                request.id = fo.session.id;
                request.rkdb = new PRIVALIN.FORKS.rkdb();
                {
                    request.rkdb.paket_nr = "1";
                    request.rkdb.ts_erstellung = DateTime.Now;
                    request.rkdb.Items = new object[] { action };
                }
                // The test flag chooses the transfer type for every request this instance sends: T
                // when true, P otherwise.
                if (fo.test)
                    request.art_uebermittlung = PRIVALIN.FORKS.art_uebermittlung.T;
                else
                    request.art_uebermittlung = PRIVALIN.FORKS.art_uebermittlung.P;
            }

            // A rejected packet surfaces as an exception from VerifyResponse; on success the
            // method simply returns.
            var response = remote.rkdb(request);
            VerifyResponse(response);

        }

        /// <summary>
        /// A null response or null result list passes without error. For each result, messages are
        /// checked before its verification list, and the first message whose rc is not the string
        /// '0' throws with that code.
        /// </summary>
        private void VerifyResponse(PRIVALIN.FORKS.rkdbResponse response)
        {
            if (response != null && response.result != null)
            {
                foreach (var result in response.result)
                {
                    if (result.rkdbMessage != null)
                    {
                        foreach (var msg in result.rkdbMessage)
                        {
                            if (!msg.rc.Equals("0"))
                            {
                                throw new FinanzOnlineException(msg.rc, msg.msg);
                            }
                        }
                    }

                    VerifyResultList(result.verificationResultList);
                }
            }
        }

        private void VerifyResultList(PRIVALIN.FORKS.verificationResult[] list)
        {
            if (list != null)
            {
                foreach (var result in list)
                {
                    VerifyResult(result);
                }
            }
        }

        /// <summary>
        /// Null entries are skipped; any state other than successful throws with the detailed
        /// message alone, so the exception's code is null.
        /// </summary>
        private void VerifyResult(PRIVALIN.FORKS.verificationResult result)
        {
            if (result != null)
            {
                if (result.verificationState != PRIVALIN.FORKS.verificationState.VERIFICATION_SUCCESSFUL)
                {
                    throw new FinanzOnlineException(result.verificationResultDetailedMessage);
                }
            }
        }

        public void CertificateRegistration(Device device, CA ca, string serial)
        {
            // The serial is sent as text flagged as hex, so callers pass the hex form of the
            // certificate serial.
            var zertifikatsseriennummer = new PRIVALIN.FORKS.zertifikatsseriennummer();
            {
                zertifikatsseriennummer.hex = true;
                zertifikatsseriennummer.hexSpecified = true;
                zertifikatsseriennummer.Value = serial;
            }

            // device supplies the device kind and ca its key; for example, CA.Find(2) sends 'AT2'.
            var action = new PRIVALIN.FORKS.registrierung_se();
            {
                action.satznr = "1";
                action.art_se = device.type;
                action.Item = zertifikatsseriennummer;
                action.vda_id = ca.key;
            }

            Request(action);
        }

        /// <summary>
        /// The reason is sent as its enum number, so CertificateFailureReason.OTHER becomes 99, and
        /// when is sent as beginn_ausfall.
        /// </summary>
        public void CertificateFailure(string serial, CertificateFailureReason reason, DateTime when)
        {
            var zertifikatsseriennummer = new PRIVALIN.FORKS.zertifikatsseriennummer();
            {
                zertifikatsseriennummer.hex = true;
                zertifikatsseriennummer.hexSpecified = true;
                zertifikatsseriennummer.Value = serial;
            }

            var ausfall = new PRIVALIN.FORKS.ausfall();
            {
                ausfall.begruendung = (int)reason;
                ausfall.beginn_ausfall = when;
            }

            var action = new PRIVALIN.FORKS.ausfall_se();
            {
                action.satznr = "1";
                action.zertifikatsseriennummer = zertifikatsseriennummer;
                action.Item = ausfall;
            }

            Request(action);
        }

        /// <summary>
        /// Uses the same action type as CertificateFailure but carries an ausserbetriebnahme item;
        /// TerminationReason.DEFECT is sent as 7.
        /// </summary>
        public void CertificateTermination(string serial, TerminationReason reason)
        {
            var zertifikatsseriennummer = new PRIVALIN.FORKS.zertifikatsseriennummer();
            {
                zertifikatsseriennummer.hex = true;
                zertifikatsseriennummer.hexSpecified = true;
                zertifikatsseriennummer.Value = serial;
            }

            var ausserbetriebnahme = new PRIVALIN.FORKS.ausserbetriebnahme();
            {
                ausserbetriebnahme.begruendung = (int)reason;
            }

            var action = new PRIVALIN.FORKS.ausfall_se();
            {
                action.satznr = "1";
                action.zertifikatsseriennummer = zertifikatsseriennummer;
                action.Item = ausserbetriebnahme;
            }

            Request(action);
        }

        /// <summary>
        /// when is sent as ende_ausfall; the serial uses the same hex-flagged form as the other
        /// certificate calls.
        /// </summary>
        public void CertificateResumption(string serial, DateTime when)
        {
            var zertifikatsseriennummer = new PRIVALIN.FORKS.zertifikatsseriennummer();
            {
                zertifikatsseriennummer.hex = true;
                zertifikatsseriennummer.hexSpecified = true;
                zertifikatsseriennummer.Value = serial;
            }

            var action = new PRIVALIN.FORKS.wiederinbetriebnahme_se();
            {
                action.satznr = "1";
                action.zertifikatsseriennummer = zertifikatsseriennummer;
                action.ende_ausfall = when;
            }

            Request(action);
        }

        public void CashRegisterRegistration(string id, string key)
        {
            var action = new PRIVALIN.FORKS.registrierung_kasse();
            {
                action.satznr = "1";
                action.kassenidentifikationsnummer = id;
                action.benutzerschluessel = key;
            }
            // Service errors already carry their code and pass through unchanged, while any other
            // failure, such as a transport error, is wrapped with code '#02'. Only this operation
            // wraps errors this way; the other RKDB calls let raw exceptions escape.
            try
            {
               
                Request(action);
            }
            catch (FinanzOnlineException f)
            {
                throw f; 
            }
            catch(Exception e)
            {
                throw new FinanzOnlineException("#02", "Fehler bei DEP Registrierung / " + e.Message);
            }
        }

        /// <summary>
        /// Same outage record as CertificateFailure, keyed by kassenidentifikationsnummer instead
        /// of a serial; CashRegisterFailureReason.DEFECT is sent as 5.
        /// </summary>
        public void CashRegisterFailure(string id, CashRegisterFailureReason reason, DateTime when)
        {
            var ausfall = new PRIVALIN.FORKS.ausfall();
            {
                ausfall.begruendung = (int)reason;
                ausfall.beginn_ausfall = when;
            }

            var action = new PRIVALIN.FORKS.ausfall_kasse();
            {
                action.satznr = "1";
                action.kassenidentifikationsnummer = id;
                action.Item = ausfall;
            }

            Request(action);
        }

        /// <summary>
        /// The reason is sent as its number inside an ausfall_kasse action, built like
        /// CashRegisterFailure but with an ausserbetriebnahme item.
        /// </summary>
        public void CashRegisterTermination(string id, TerminationReason reason)
        {
            var ausserbetriebnahme = new PRIVALIN.FORKS.ausserbetriebnahme();
            {
                ausserbetriebnahme.begruendung = (int)reason;
            }

            var action = new PRIVALIN.FORKS.ausfall_kasse();
            {
                action.satznr = "1";
                action.kassenidentifikationsnummer = id;
                action.Item = ausserbetriebnahme;
            }

            Request(action);
        }

        public void CashRegisterResumption(string id, DateTime when)
        {
            var action = new PRIVALIN.FORKS.wiederinbetriebnahme_kasse();
            {
                action.satznr = "1";
                action.kassenidentifikationsnummer = id;
                action.ende_ausfall = when;
            }

            Request(action);
        }

        /// <summary>
        /// value is sent unchanged as the receipt; a failed check arrives as a nonzero message code
        /// or an unsuccessful verification result and is thrown by VerifyResponse.
        /// </summary>
        public void ReceiptValidation(string value)
        {
            var action = new PRIVALIN.FORKS.belegpruefung();
            {
                action.satznr = "1";
                action.beleg = value;
            }

            Request(action);
        }

        /// <summary>
        /// Closes only the RKDB channel; the session is logged out separately through
        /// Session.Logout.
        /// </summary>
        public void Logout()
        {
            this.remote.Close();
        }

        ~RKDB()
        {
            // As in Session: a faulted channel is aborted.
            try
            {
                remote.Close();
            }
            catch
            {
                remote.Abort();
            }
        }

        //Allowed Reasons
        public enum TerminationReason
        {
            /// <summary>
            /// These numbers are the values cast into begruendung, so changing one changes what is
            /// sent.
            /// </summary>
            SCHEDULED = 6,
            DEFECT = 7
        }

        public enum CashRegisterFailureReason
        {
            THEFT = 1,
            DEFECT = 5,
            OTHER = 99
        }

        public enum CertificateFailureReason
        {
            THEFT = 1,
            DEFECT = 2,
            OTHER = 99
        }

        //Allowed Devices
        public class Device
        {

            private readonly int id;
            public readonly PRIVALIN.FORKS.art_se type;

            /// <summary>
            /// Declared before the instances below because static initializers run in textual
            /// order; each constructor adds itself here, and a list declared later would still be
            /// null.
            /// </summary>
            private static readonly List<Device> devices = new List<Device>();

            public static readonly Device CARD = new Device(1, PRIVALIN.FORKS.art_se.SIGNATURKARTE);
            public static readonly Device HARDWARE = new Device(2, PRIVALIN.FORKS.art_se.EIGENES_HSM);
            public static readonly Device THIRDPARTY = new Device(3, PRIVALIN.FORKS.art_se.HSM_DIENSTLEISTER);

            private Device(int id, PRIVALIN.FORKS.art_se type)
            {
                this.id = id;
                this.type = type;
                devices.Add(this);
            }

            /// <summary>
            /// Linear search over the three registered devices; an unknown number such as 4 throws
            /// instead of returning null.
            /// </summary>
            public static Device Find(int id)
            {
                Device device = devices.Find(x => x.id == id);
                if (device == null)
                {
                    throw new FinanzOnlineException("Art der Sicherheitseinrichtung unbekannt");
                }

                return device;
            }

        }

        //Allowed Certificate Authorities
        public class CA
        {

            private int id;
            public readonly string key;
            /// <summary>
            /// As with Device, this list must stay above the instances so that it exists when their
            /// constructors add to it.
            /// </summary>
            static List<CA> cas = new List<CA>();

            public static readonly CA ATRUST = new CA(1, "AT1");
            public static readonly CA GLOBALTRUST = new CA(2, "AT2");
            public static readonly CA TEST = new CA(9, "AT9");

            private CA(int id, string key)
            {
                this.id = id;
                this.key = key;
                cas.Add(this);
            }

            /// <summary>
            /// Returns the instance with that number, so 9 gives the one keyed 'AT9'; any
            /// unregistered number throws.
            /// </summary>
            public static CA Find(int id)
            {
                CA ca = cas.Find(x => x.id == id);
                if (ca == null)
                {
                    throw new FinanzOnlineException("Zertifikatsausteller unbekannt");
                }

                return ca;
            }

        }

    }

    public class FinanzOnlineException : Exception
    {
        public readonly string code;
        /// <summary>
        /// The single-argument form leaves code null. Service errors use the two-argument form with
        /// the service's return code, and local failures use '#01' or '#02'.
        /// </summary>
        public FinanzOnlineException(string reason) : base(reason) { }
        public FinanzOnlineException(string code, string reason) : base(reason) {
            this.code = code;
        }
    }
}
