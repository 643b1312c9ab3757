#!/bin/sh
# Installs and starts the stand-ins for the card reader: Debian's pcscd with vsmartcard-vpcd (two virtual
# readers) and a stand-in card (card.py) in each, started anew: the first with PIN 123456 and idlink.txt,
# the second a new card with neither. Also installs xvfb for the program's start.
set -e
cd "$(dirname "$0")"
if [ ! -e /etc/reader.conf.d/vpcd ] || [ ! -x /usr/sbin/pcscd ] || [ ! -x /usr/bin/xvfb-run ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q pcscd vsmartcard-vpcd xvfb xauth
fi
pidof pcscd >/dev/null || { rm -f /run/pcscd/pcscd.*; /usr/sbin/pcscd; }
pkill -f 'card.py 3596' || true
python3 card.py 35963 --pin 123456 --idlink idlink.txt >/tmp/card-35963.log 2>&1 &
python3 card.py 35964 >/tmp/card-35964.log 2>&1 &
sleep 3
