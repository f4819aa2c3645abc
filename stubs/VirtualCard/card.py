#!/usr/bin/python3
# Virtual signature card: a stand-in for the signature card (a device) in a card reader.
# It connects to the reader driver vsmartcard-vpcd of pcscd and answers the APDUs that PRIVALIN
# sends, as an A-Trust ACOS card (Cashregister.Smartcard) or as a GlobalTrust card with OS 50 or
# OS 53 (ReaderRec). At start it makes an EC P-256 key and a self-signed certificate over it;
# it signs the SHA-256 hash it is sent with ECDSA and answers raw r||s (RKSV's ES256).
# Usage: card.py acos|os50|os53|gt SERIAL_HEX PIN [PORT [HOST]]   (PORT 35963, HOST 127.0.0.1)
# (gt: a GlobalTrust card that answers the OS version query with a status word alone)
# Once it is in the reader it prints one line: kind, port, the serial as PRIVALIN shows it and
# the certificate (base64 DER).
import base64
import datetime
import socket
import struct
import sys
import time
from cryptography import x509
from cryptography.x509.oid import NameOID
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec, utils

ATR = bytes.fromhex('3b800181')  # T=1
AID_SIG = bytes.fromhex('a0000001184543')
# selectable files (FID or path from MF) -> is the signing certificate EF
FILES = {'acos': {b'\x3f\x00': 0, b'\xdf\x70': 0, b'\xc0\x02': 1},
         'gt': {b'\x3f\x00': 0, b'\x1f\xff': 0, b'\x11\x60\xc0\x01': 1}}
OS_VERSION = {'os50': b'\xc9\x01', 'os53': b'\xc9\x03'}
OK = b'\x90\x00'


def sw(x):
    return struct.pack('>H', x)


def parse(a):
    """Splits a short or extended command APDU into header, data and Le (None if absent)."""
    n = len(a) - 4
    if n == 0:
        return a[:4], b'', None
    if n == 1:
        return a[:4], b'', a[4] or 256
    if a[4]:
        lc, off, ext = a[4], 5, False
    elif n == 3:
        return a[:4], b'', (a[5] << 8 | a[6]) or 65536
    else:
        lc, off, ext = a[5] << 8 | a[6], 7, True
    rest = len(a) - off - lc
    if lc == 0 or rest not in (0, 2 if ext else 1):
        raise ValueError
    le = None
    if rest:
        le = int.from_bytes(a[off + lc:], 'big') or (65536 if ext else 256)
    return a[:4], a[off:off + lc], le


class Card:
    def __init__(self, kind, serial, pin):
        self.kind, self.pin, self.tries = kind, pin, 3
        self.key = ec.generate_private_key(ec.SECP256R1())
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, 'Virtual card ' + kind)])
        now = datetime.datetime.now(datetime.timezone.utc)
        self.cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name)
                     .public_key(self.key.public_key()).serial_number(serial)
                     .not_valid_before(now - datetime.timedelta(days=1))
                     .not_valid_after(now + datetime.timedelta(days=3650))
                     .sign(self.key, hashes.SHA256()).public_bytes(serialization.Encoding.DER))
        self.files = FILES['acos' if kind == 'acos' else 'gt']
        self.reset()

    def reset(self):
        self.ef, self.verified, self.hash = None, False, None

    def pin_block(self):
        if self.kind == 'os50':  # PIN characters, padded with ff to 12 bytes
            return self.pin.encode().ljust(12, b'\xff')
        # format 2: 2 and the PIN length, PIN digits as nibbles, padded with f to 8 bytes
        return bytes.fromhex(('2%x' % len(self.pin) + self.pin).ljust(16, 'f'))

    def apdu(self, a):
        try:
            (cla, ins, p1, p2), data, le = parse(a)
        except ValueError:
            return sw(0x6700)
        if cla != 0:
            return sw(0x6E00)
        if ins == 0xA4:
            return self.select(p1, data)
        if ins == 0xB0:
            return self.read_binary(p1, p2, le)
        if ins == 0xCA and self.kind in OS_VERSION and (p1, p2) == (0x01, 0x82):
            return OS_VERSION[self.kind][:le] + OK
        if ins == 0xCA:
            return sw(0x6A88)
        if ins == 0x20:
            return self.verify(p1, p2, data)
        if ins == 0x22:  # MANAGE SECURITY ENVIRONMENT: the card has one key and one algorithm
            return OK
        if ins == 0x2A:
            return self.pso(p1, p2, data)
        return sw(0x6D00)

    def select(self, p1, data):
        if p1 == 0x04:  # by DF name: only the ACOS card has the signature application
            if self.kind == 'acos' and data == AID_SIG:
                self.ef = None
                return OK
            return sw(0x6A82)
        if p1 not in (0x00, 0x01, 0x02, 0x08, 0x09):
            return sw(0x6A86)
        if data not in self.files:
            return sw(0x6A82)
        self.ef = self.cert if self.files[data] else None
        return OK

    def read_binary(self, p1, p2, le):
        if p1 & 0x80:
            return sw(0x6A81)
        if self.ef is None:
            return sw(0x6986)
        off = p1 << 8 | p2
        if off >= len(self.ef):
            return sw(0x6B00)
        r = self.ef[off:off + (le or 256)]
        return r + (OK if le is None or len(r) == le else sw(0x6282))

    def verify(self, p1, p2, data):
        if (p1, p2) != (0x00, 0x81):
            return sw(0x6A88)
        if self.tries == 0:
            return sw(0x6983)
        if not data:  # asks for the state: verified or the tries left
            return OK if self.verified else sw(0x63C0 | self.tries)
        if data == self.pin_block():
            self.verified, self.tries = True, 3
            return OK
        self.verified = False
        self.tries -= 1
        return sw(0x63C0 | self.tries) if self.tries else sw(0x6983)

    def pso(self, p1, p2, data):
        if (p1, p2) == (0x90, 0x81):  # HASH: keeps the hash for the next COMPUTE DIGITAL SIGNATURE
            if len(data) != 32:
                return sw(0x6700)
            self.hash = data
            return OK
        if (p1, p2) != (0x9E, 0x9A):
            return sw(0x6A86)
        h = data or self.hash
        if not self.verified:
            return sw(0x6982)
        if h is None:
            return sw(0x6985)
        if len(h) != 32:
            return sw(0x6700)
        r, s = utils.decode_dss_signature(
            self.key.sign(h, ec.ECDSA(utils.Prehashed(hashes.SHA256()))))
        self.verified, self.hash = False, None  # one signature for each PIN entry
        return r.to_bytes(32, 'big') + s.to_bytes(32, 'big') + OK


def main():
    kind, serial, pin = sys.argv[1], int(sys.argv[2], 16), sys.argv[3]
    port = int(sys.argv[4]) if len(sys.argv) > 4 else 35963
    host = sys.argv[5] if len(sys.argv) > 5 else '127.0.0.1'
    card = Card(kind, serial, pin)
    # the serial as two's-complement bytes in lower-case hex, as PRIVALIN reports it
    line = '%s %d %s %s' % (kind, port, serial.to_bytes(serial.bit_length() // 8 + 1, 'big').hex(),
                            base64.b64encode(card.cert).decode())
    while True:
        try:
            s = socket.create_connection((host, port))
        except OSError:  # pcscd with the vpcd reader not up yet
            time.sleep(1)
            continue
        with s:
            f = s.makefile('rb')
            while True:
                head = f.read(2)
                if len(head) < 2:
                    break
                msg = f.read(struct.unpack('>H', head)[0])
                if len(msg) > 1:
                    out = card.apdu(msg)
                elif msg == b'\x04':
                    out = ATR
                else:  # power off, power on, reset
                    card.reset()
                    if line and msg == b'\x01':  # pcscd has found the card and powers it up
                        print(line, flush=True)
                        line = None
                    continue
                s.sendall(struct.pack('>H', len(out)) + out)
        card.reset()


if __name__ == '__main__':
    main()
