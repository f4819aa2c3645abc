#!/usr/bin/python3
# Stand-in: a small working replacement of FinanzOnline's session and RKDB SOAP services for local
# runs. It answers PRIVALIN's WCF clients (PRIVALIN.FOS, PRIVALIN.FORKS) on 127.0.0.1: login/logout
# with the one account it is started with, and the RKDB records (cash registers, signature
# certificates, failures, resumptions, terminations, receipt checks), kept in memory while it runs.
#   /usr/bin/python3 stubs/FinanzOnline/fonws.py [--port 7796] [--tid TESTTID] [--benid TESTUSER] [--pin TESTPIN]
import argparse
import base64
import secrets
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
NS_SES = "https://finanzonline.bmf.gv.at/fon/ws/session"
NS_RK = "https://finanzonline.bmf.gv.at/rkdb"

# Allowed begruendung codes: failure of a cash register, of a certificate, termination.
GR_KASSE = {1, 5, 99}
GR_SE = {1, 2, 99}
GR_ABN = {6, 7}

lock = threading.Lock()
sessions = {}                 # session id -> (tid, benid)
stores = {}                   # art_uebermittlung (T/P) -> {"kasse": {...}, "se": {...}}


class Refused(Exception):
    def __init__(self, rc, msg):
        super().__init__(msg)
        self.rc = rc
        self.msg = msg


def txt(el, name, ns=NS_RK):
    c = el.find("{%s}%s" % (ns, name))
    return (c.text or "").strip() if c is not None else ""


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="%s"><s:Body>%s</s:Body></s:Envelope>'
            % (SOAP, body)).encode("utf-8")


def elems(**kw):
    return "".join("<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in kw.items())


def login(req):
    tid, benid, pin = txt(req, "tid", NS_SES), txt(req, "benid", NS_SES), txt(req, "pin", NS_SES)
    if (tid, benid, pin) != (args.tid, args.benid, args.pin):
        return elems(rc=-4, msg="Teilnehmer-Identifikation, Benutzer-Identifikation oder PIN ungueltig")
    sid = secrets.token_hex(16)
    with lock:
        sessions[sid] = (tid, benid)
    return elems(id=sid, rc=0, msg="OK")


def logout(req):
    with lock:
        if sessions.get(txt(req, "id", NS_SES)) != (txt(req, "tid", NS_SES), txt(req, "benid", NS_SES)):
            return elems(rc=-1, msg="Session ungueltig oder abgelaufen")
        del sessions[txt(req, "id", NS_SES)]
    return elems(rc=0, msg="OK")


def serial(el):
    z = el.find("{%s}zertifikatsseriennummer" % NS_RK)
    v = (z.text or "").strip() if z is not None else ""
    if z is not None and z.get("hex") != "true" and v.isdigit():
        v = "%x" % int(v)
    return v.lower().lstrip("0")


def report(store, key, item, what, reasons):
    # ausfall_kasse / ausfall_se: either a failure (ausfall) or a termination (ausserbetriebnahme).
    rec = store.get(key)
    if rec is None:
        raise Refused("1002", "%s %s ist nicht registriert" % (what, key))
    if rec["stand"] == "ausser Betrieb":
        raise Refused("1003", "%s %s ist bereits ausser Betrieb genommen" % (what, key))
    af = item.find("{%s}ausfall" % NS_RK)
    ab = item.find("{%s}ausserbetriebnahme" % NS_RK)
    el = af if af is not None else ab
    if el is None:
        raise Refused("1009", "Ausfall oder Ausserbetriebnahme fehlt")
    gr = txt(el, "begruendung")
    if not gr.isdigit() or int(gr) not in (reasons if af is not None else GR_ABN):
        raise Refused("1006", "Begruendung %s ist nicht zulaessig" % gr)
    if af is None:
        rec["stand"] = "ausser Betrieb"
    elif rec["stand"] == "ausgefallen":
        raise Refused("1004", "Ausfall von %s %s ist bereits gemeldet" % (what, key))
    else:
        rec.update(stand="ausgefallen", seit=txt(af, "beginn_ausfall"))


def resume(store, key, item, what):
    rec = store.get(key)
    if rec is None:
        raise Refused("1002", "%s %s ist nicht registriert" % (what, key))
    if rec["stand"] != "ausgefallen":
        raise Refused("1005", "%s %s ist %s, nicht ausgefallen" % (what, key, rec["stand"]))
    rec.update(stand="in Betrieb", seit=txt(item, "ende_ausfall"))


def check(store, beleg):
    # Signed receipt: JWS header.payload.signature, or the machine-readable text with the signature as
    # its last "_" field. Payload: _R1-<VDA>_<cash box>_<nr>_<moment>_<5 sums>_<counter>_<serial>_<chain>
    parts = beleg.split(".")
    if len(parts) == 3:
        pl = parts[1] + "=" * (-len(parts[1]) % 4)
        try:
            fld = base64.urlsafe_b64decode(pl).decode("utf-8").split("_")
        except ValueError:
            return "Beleg nicht lesbar: Nutzdaten sind kein Base64url-Text"
        n = 13
    else:
        fld = beleg.split("_")
        n = 14
    if len(fld) != n or fld[0] or not fld[1].startswith("R1-"):
        return "Beleg nicht lesbar: kein maschinenlesbarer Code im Format _R1-..."
    kasse = store["kasse"].get(fld[2])
    if kasse is None:
        return "Kasse %s ist nicht registriert" % fld[2]
    if kasse["stand"] == "ausser Betrieb":
        return "Kasse %s ist ausser Betrieb genommen" % fld[2]
    sn = fld[11].lower().lstrip("0")
    se = store["se"].get(sn) or (store["se"].get("%x" % int(sn)) if sn.isdigit() else None)
    if se is None:
        return "Zertifikat %s ist nicht registriert" % fld[11]
    if se["vda"] != fld[1][3:]:
        return "Zertifikat %s stammt von %s, nicht von %s" % (fld[11], se["vda"], fld[1][3:])
    return None


def record(store, item):
    name = item.tag.split("}")[1]
    kid = txt(item, "kassenidentifikationsnummer")
    if name == "registrierung_kasse":
        if kid in store["kasse"]:
            raise Refused("1001", "Kasse %s ist bereits registriert" % kid)
        store["kasse"][kid] = {"schluessel": txt(item, "benutzerschluessel"), "stand": "in Betrieb"}
    elif name == "registrierung_se":
        sn = serial(item)
        if sn in store["se"]:
            raise Refused("1001", "Zertifikat %s ist bereits registriert" % sn)
        store["se"][sn] = {"art": txt(item, "art_se"), "vda": txt(item, "vda_id"), "stand": "in Betrieb"}
    elif name == "ausfall_kasse":
        report(store["kasse"], kid, item, "Kasse", GR_KASSE)
    elif name == "ausfall_se":
        report(store["se"], serial(item), item, "Zertifikat", GR_SE)
    elif name == "wiederinbetriebnahme_kasse":
        resume(store["kasse"], kid, item, "Kasse")
    elif name == "wiederinbetriebnahme_se":
        resume(store["se"], serial(item), item, "Zertifikat")
    elif name == "belegpruefung":
        err = check(store, txt(item, "beleg"))
        state = "VERIFICATION_FAILED" if err else "VERIFICATION_SUCCESSFUL"
        return ("<verificationResultList><verificationResult>%s</verificationResult></verificationResultList>"
                % elems(verificationState=state, verificationResultDetailedMessage=err or "Beleg ist gueltig"))
    else:
        raise Refused("1009", "Datensatz %s ist unbekannt" % name)
    return ""


def rkdb(req):
    sid, tid, benid = txt(req, "id"), txt(req, "tid"), txt(req, "benid")
    pkt = req.find("{%s}rkdb" % NS_RK)
    items = [c for c in pkt if c.tag.split("}")[1] not in ("paket_nr", "ts_erstellung")] if pkt is not None else []
    out = []
    with lock:
        live = sessions.get(sid) == (tid, benid)
        store = stores.setdefault(txt(req, "art_uebermittlung"), {"kasse": {}, "se": {}})
        for item in items:
            try:
                if not live:
                    raise Refused("-1", "Session ungueltig oder abgelaufen")
                vr = record(store, item)
                out.append("<result><rkdbMessage>%s</rkdbMessage>%s</result>" % (elems(rc=0, msg="OK"), vr))
            except Refused as r:
                out.append("<result><rkdbMessage>%s</rkdbMessage></result>" % elems(rc=r.rc, msg=r.msg))
            print("  %s -> %s" % (item.tag.split("}")[1], out[-1]), flush=True)
    return "".join(out)


OPS = {"{%s}loginRequest" % NS_SES: (login, NS_SES, "loginResponse"),
       "{%s}logoutRequest" % NS_SES: (logout, NS_SES, "logoutResponse"),
       "{%s}rkdbRequest" % NS_RK: (rkdb, NS_RK, "rkdbResponse")}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            req = ET.fromstring(data).find("{%s}Body" % SOAP)[0]
            fn, ns, wrapper = OPS[req.tag]
            body, code = '<%s xmlns="%s">%s</%s>' % (wrapper, ns, fn(req), wrapper), 200
        except (ET.ParseError, TypeError, IndexError, KeyError) as e:
            body = elems(faultcode="s:Client", faultstring="Anfrage nicht verstanden: %r" % e)
            body, code = '<s:Fault>%s</s:Fault>' % body, 500
        out = envelope(body)
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)


if __name__ == "__main__":
    p = argparse.ArgumentParser(description="FinanzOnline session/RKDB stand-in")
    p.add_argument("--port", type=int, default=7796)
    p.add_argument("--tid", default="TESTTID", help="Teilnehmer-Identifikation")
    p.add_argument("--benid", default="TESTUSER", help="Benutzer-Identifikation")
    p.add_argument("--pin", default="TESTPIN")
    args = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("FinanzOnline stand-in on http://127.0.0.1:%d/fonws/ws/session and /fonws/ws/rkdb" % args.port, flush=True)
    srv.serve_forever()
