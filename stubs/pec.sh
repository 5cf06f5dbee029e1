#!/usr/bin/env bash
# Starts the PEC server's stand-in (stubs/PecServer) in the background on 127.0.0.1:${PecPort:-465}
# with the sample install's account (root/Res/sdi.az0.ini), storing each message it accepts as an .eml
# file in ${PecDir:-/tmp/alvero-pec}. Returns at once when something already answers on the port.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd) PORT=${PecPort:-465} DIR=${PecDir:-/tmp/alvero-pec}
up() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }
up && exit 0
BIN=$HERE/PecServer/bin/Debug/net10.0/PecServer
[ -x "$BIN" ] || dotnet build "$HERE/PecServer" -v q -nologo >/dev/null
mkdir -p "$DIR"
setsid "$BIN" --port "$PORT" --user azienda@pec.example.it --password pec-password --dir "$DIR" >>"$DIR/server.log" 2>&1 </dev/null &
for _ in $(seq 50); do up && exit 0; sleep 0.2; done
echo "PecServer did not start: see $DIR/server.log" >&2; exit 1
