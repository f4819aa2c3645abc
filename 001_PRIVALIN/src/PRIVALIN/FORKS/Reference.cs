// Client of FinanzOnline's RKDB web service (Registrierkassen-Datenbank), in the form a service reference
// generates it; only the members FinanzOnline.cs calls. Endpoint: App.config, contract FORKS.rkdbServicePort.
using System;
using System.ServiceModel;
using System.Xml.Serialization;

namespace PRIVALIN.FORKS
{
    [ServiceContract(Namespace = "https://finanzonline.bmf.gv.at/rkdb", ConfigurationName = "FORKS.rkdbServicePort")]
    public interface rkdbServicePort
    {
        [OperationContract(Action = "rkdb", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        rkdbResponse rkdb(rkdbRequest request);
    }

    [MessageContract(WrapperName = "rkdbRequest", WrapperNamespace = "https://finanzonline.bmf.gv.at/rkdb", IsWrapped = true)]
    public class rkdbRequest
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 0)]
        public string tid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 1)]
        public string benid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 2)]
        public string id;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 3)]
        public art_uebermittlung art_uebermittlung;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 4)]
        public rkdb rkdb;
    }

    [MessageContract(WrapperName = "rkdbResponse", WrapperNamespace = "https://finanzonline.bmf.gv.at/rkdb", IsWrapped = true)]
    public class rkdbResponse
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/rkdb", Order = 0)]
        [XmlElement("result")]
        public result[] result;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public enum art_uebermittlung
    {
        T,
        P
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class rkdb
    {
        [XmlElement(Order = 0)]
        public string paket_nr;

        [XmlElement(Order = 1)]
        public DateTime ts_erstellung;

        [XmlElement("registrierung_se", typeof(registrierung_se), Order = 2)]
        [XmlElement("ausfall_se", typeof(ausfall_se), Order = 2)]
        [XmlElement("wiederinbetriebnahme_se", typeof(wiederinbetriebnahme_se), Order = 2)]
        [XmlElement("registrierung_kasse", typeof(registrierung_kasse), Order = 2)]
        [XmlElement("ausfall_kasse", typeof(ausfall_kasse), Order = 2)]
        [XmlElement("wiederinbetriebnahme_kasse", typeof(wiederinbetriebnahme_kasse), Order = 2)]
        [XmlElement("belegpruefung", typeof(belegpruefung), Order = 2)]
        public object[] Items;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public enum art_se
    {
        SIGNATURKARTE,
        EIGENES_HSM,
        HSM_DIENSTLEISTER
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class zertifikatsseriennummer
    {
        [XmlAttribute]
        public bool hex;

        [XmlIgnore]
        public bool hexSpecified;

        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class registrierung_se
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public art_se art_se;

        [XmlElement("zertifikatsseriennummer", Order = 2)]
        public zertifikatsseriennummer Item;

        [XmlElement(Order = 3)]
        public string vda_id;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class ausfall
    {
        [XmlElement(Order = 0)]
        public int begruendung;

        [XmlElement(Order = 1)]
        public DateTime beginn_ausfall;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class ausserbetriebnahme
    {
        [XmlElement(Order = 0)]
        public int begruendung;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class ausfall_se
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public zertifikatsseriennummer zertifikatsseriennummer;

        [XmlElement("ausfall", typeof(ausfall), Order = 2)]
        [XmlElement("ausserbetriebnahme", typeof(ausserbetriebnahme), Order = 2)]
        public object Item;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class wiederinbetriebnahme_se
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public zertifikatsseriennummer zertifikatsseriennummer;

        [XmlElement(Order = 2)]
        public DateTime ende_ausfall;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class registrierung_kasse
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public string kassenidentifikationsnummer;

        [XmlElement(Order = 2)]
        public string benutzerschluessel;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class ausfall_kasse
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public string kassenidentifikationsnummer;

        [XmlElement("ausfall", typeof(ausfall), Order = 2)]
        [XmlElement("ausserbetriebnahme", typeof(ausserbetriebnahme), Order = 2)]
        public object Item;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class wiederinbetriebnahme_kasse
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public string kassenidentifikationsnummer;

        [XmlElement(Order = 2)]
        public DateTime ende_ausfall;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class belegpruefung
    {
        [XmlElement(Order = 0)]
        public string satznr;

        [XmlElement(Order = 1)]
        public string beleg;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class result
    {
        [XmlElement("rkdbMessage", Order = 0)]
        public rkdbMessage[] rkdbMessage;

        [XmlArray(Order = 1)]
        [XmlArrayItem("verificationResult")]
        public verificationResult[] verificationResultList;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class rkdbMessage
    {
        [XmlElement(Order = 0)]
        public string rc;

        [XmlElement(Order = 1)]
        public string msg;
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public enum verificationState
    {
        VERIFICATION_SUCCESSFUL,
        VERIFICATION_FAILED
    }

    [XmlType(Namespace = "https://finanzonline.bmf.gv.at/rkdb")]
    public class verificationResult
    {
        [XmlElement(Order = 0)]
        public verificationState verificationState;

        [XmlElement(Order = 1)]
        public string verificationResultDetailedMessage;
    }

    public class rkdbServicePortClient : ClientBase<rkdbServicePort>
    {
        public rkdbResponse rkdb(rkdbRequest request)
        {
            return Channel.rkdb(request);
        }
    }
}
