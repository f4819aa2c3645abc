#!/bin/sh
# Starts pcscd with the readers of Debian's vsmartcard-vpcd driver and, as stand-ins for the
# signature cards (devices), one virtual card (card.py) for each argument KIND:SERIAL_HEX:PIN,
# in the readers on ports 35963, 35964, ... in that order.
# Each vpcd entry of pcscd's reader configuration gives two readers (its port and the next). The
# driver keeps its two slots in static memory, so every further entry loads its own copy of it.
# Pids, logs and the cards' lines (serial as PRIVALIN shows it, certificate: card*.txt) go to $VC_DIR.
# Example: start.sh acos:1a2b3c:123456 os50:2b3c4d:654321 os53:3c4d5e:112233
# Stop:    kill $(cat ${VC_DIR:-/tmp/virtualcard}/*.pid)
DIR=${VC_DIR:-/tmp/virtualcard}
HERE=$(cd "$(dirname "$0")" && pwd)
LIB=/usr/lib/pcsc/drivers/serial/libifdvpcd.so
mkdir -p "$DIR"
# a pcscd already running (or the one of an earlier start) and earlier cards go first
for f in /run/pcscd/pcscd.pid "$DIR"/*.pid; do
    [ -s "$f" ] && kill "$(cat "$f")" 2>/dev/null
    rm -f "$f"
done
n=0
while [ -S /run/pcscd/pcscd.comm ] && [ $n -lt 25 ]; do sleep 0.2; n=$((n + 1)); done
: > "$DIR/reader.conf"
rm -f "$DIR"/card*.txt
i=0
for c in "$@"; do
    port=$((35963 + i))
    if [ $((i % 2)) = 0 ]; then
        lib=$LIB
        if [ $i -gt 0 ]; then lib=$DIR/libifdvpcd$i.so; cp "$LIB" "$lib"; fi
        printf 'FRIENDLYNAME "Virtual PCD %d"\nDEVICENAME /dev/null:%d\nLIBPATH %s\nCHANNELID %d\n\n' \
            $((i / 2)) $port "$lib" $port >> "$DIR/reader.conf"
    fi
    IFS=: read kind serial pin <<END
$c
END
    /usr/bin/python3 "$HERE/card.py" "$kind" "$serial" "$pin" $port > "$DIR/card$i.txt" 2> "$DIR/card$i.log" &
    echo $! > "$DIR/card$i.pid"
    i=$((i + 1))
done
pcscd -f -c "$DIR/reader.conf" > "$DIR/pcscd.log" 2>&1 &
echo $! > "$DIR/pcscd.pid"
# ready when every card has printed its line, that is pcscd has found it in its reader;
# exits non-zero when one has not
n=0
while [ $n -lt 150 ] && [ "$(cat "$DIR"/card*.txt 2>/dev/null | wc -l)" -lt $i ]; do sleep 0.2; n=$((n + 1)); done
sleep 1
cat "$DIR"/card*.txt
[ "$(cat "$DIR"/card*.txt | wc -l)" -ge $i ]
