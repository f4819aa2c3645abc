// Client of FinanzOnline's session web service (login, logout), in the form a service reference
// generates it; only the members FinanzOnline.cs calls. Endpoint: App.config, contract FOS.sessionServicePort.
using System.ServiceModel;

namespace PRIVALIN.FOS
{
    [ServiceContract(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", ConfigurationName = "FOS.sessionServicePort")]
    public interface sessionServicePort
    {
        [OperationContract(Action = "login", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        loginResponse login(loginRequest request);

        [OperationContract(Action = "logout", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        logoutResponse logout(logoutRequest request);
    }

    [MessageContract(WrapperName = "loginRequest", WrapperNamespace = "https://finanzonline.bmf.gv.at/fon/ws/session", IsWrapped = true)]
    public class loginRequest
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 0)]
        public string tid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 1)]
        public string benid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 2)]
        public string pin;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 3)]
        public string herstellerid;
    }

    [MessageContract(WrapperName = "loginResponse", WrapperNamespace = "https://finanzonline.bmf.gv.at/fon/ws/session", IsWrapped = true)]
    public class loginResponse
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 0)]
        public string id;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 1)]
        public int rc;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 2)]
        public string msg;
    }

    [MessageContract(WrapperName = "logoutRequest", WrapperNamespace = "https://finanzonline.bmf.gv.at/fon/ws/session", IsWrapped = true)]
    public class logoutRequest
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 0)]
        public string tid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 1)]
        public string benid;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 2)]
        public string id;
    }

    [MessageContract(WrapperName = "logoutResponse", WrapperNamespace = "https://finanzonline.bmf.gv.at/fon/ws/session", IsWrapped = true)]
    public class logoutResponse
    {
        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 0)]
        public int rc;

        [MessageBodyMember(Namespace = "https://finanzonline.bmf.gv.at/fon/ws/session", Order = 1)]
        public string msg;
    }

    public class sessionServicePortClient : ClientBase<sessionServicePort>
    {
        public string login(string tid, string benid, string pin, string herstellerid, out int rc, out string msg)
        {
            var request = new loginRequest();
            {
                request.tid = tid;
                request.benid = benid;
                request.pin = pin;
                request.herstellerid = herstellerid;
            }
            var response = Channel.login(request);
            rc = response.rc;
            msg = response.msg;
            return response.id;
        }

        public int logout(string tid, string benid, string id, out string msg)
        {
            var request = new logoutRequest();
            {
                request.tid = tid;
                request.benid = benid;
                request.id = id;
            }
            var response = Channel.logout(request);
            msg = response.msg;
            return response.rc;
        }
    }
}
