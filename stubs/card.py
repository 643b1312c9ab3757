#!/usr/bin/env python3
"""Stand-in for the smart card (a device): connects to a vsmartcard-vpcd reader's port and answers the
APDUs that src/Cards/Smartcard.cs sends (select, read, verify and activate the PIN, set the key, sign).
Each key's RSA pair and self-signed certificate is made with openssl at the start, the chip ID is random,
and it signs with `openssl pkeyutl`. Without --pin it is a new card.
Usage: card.py PORT [--pin PIN] [--idlink FILE]"""
import argparse, os, socket, struct, subprocess, tempfile, time

args = argparse.ArgumentParser()
args.add_argument('port', type=int)
args.add_argument('--pin')
args.add_argument('--idlink')
args = args.parse_args()
tmp = tempfile.mkdtemp()
ATR = bytes.fromhex('3BD218008131FE58C90114')
OK, NOT_FOUND = b'\x90\x00', b'\x6a\x82'


def openssl(*cmd, data=None):
    return subprocess.run(['openssl', *cmd], input=data, capture_output=True, check=True).stdout


files = {0x2F02: os.urandom(8)}
for fid, key in ((0xC000, 1), (0xC100, 2)):
    files[fid] = openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', f'{tmp}/{key}.pem',
                         '-subj', f'/CN=Stand-in card key {key}', '-days', '365', '-outform', 'DER')
if args.idlink:
    files[0x5000] = open(args.idlink, 'rb').read()
pin = args.pin.encode() if args.pin else None
tries, verified, current, key = 3, False, None, 1


def answer(apdu):
    global pin, tries, verified, current, key
    ins, p1, p2 = apdu[1], apdu[2], apdu[3]
    body = apdu[5:5 + apdu[4]] if len(apdu) > 5 else b''
    if ins == 0xA4:  # select file
        current = int.from_bytes(body, 'big')
        return OK if current in files else NOT_FOUND
    if ins == 0xB0:  # read binary
        offset, content = p1 << 8 | p2, files.get(current)
        if content is None:
            return NOT_FOUND
        return content[offset:offset + ((apdu[4] if len(apdu) == 5 else 0) or 256)] + OK if offset < len(content) or offset == 0 else b'\x6b\x00'
    if ins == 0x20:  # verify PIN
        if pin is None:
            return b'\x69\x84'
        if tries and body == pin:
            tries, verified = 3, True
            return OK
        tries, verified = max(tries - 1, 0), False
        return bytes([0x63, 0xC0 | tries]) if tries else b'\x69\x83'
    if ins == 0x24:  # activate PIN
        if pin is not None:
            return b'\x69\x85'
        pin = body
        return OK
    if ins == 0x22:  # set the key
        key = body[-1]
        return OK
    if ins == 0x2A:  # sign a DigestInfo
        if not verified:
            return b'\x69\x82'
        return openssl('pkeyutl', '-sign', '-inkey', f'{tmp}/{key}.pem', data=body) + OK
    return b'\x6d\x00'


while True:
    try:
        reader = socket.create_connection(('127.0.0.1', args.port))
        break
    except OSError:
        time.sleep(0.5)


def receive(n):
    data = b''
    while len(data) < n:
        part = reader.recv(n - len(data))
        if not part:
            raise SystemExit('the reader closed the connection')
        data += part
    return data


while True:
    msg = receive(struct.unpack('>H', receive(2))[0])
    if len(msg) == 1:  # 0 power off, 1 power on, 2 reset, 4 the ATR
        verified = verified and msg[0] == 4
        out = ATR if msg[0] == 4 else None
    else:
        out = answer(msg)
    if out is not None:
        reader.sendall(struct.pack('>H', len(out)) + out)
