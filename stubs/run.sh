#!/usr/bin/env bash
# Starts ALVERO as the ERP does, with the stand-ins of stubs/: the Firebird server up, the sample
# install at $EvoRoot (default /tmp/alvero-root, laid by evo-root.sh unless the server's alias Az0Dati
# already points there), the UI helper's stand-in, the shop's stand-in on 127.0.0.1:8780 (started in
# the background unless something answers there), then EvoHost sending the `<convention> <json body>` pairs given.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd); REPO=$(dirname "$HERE")
bash "$HERE/firebird.sh"
export EvoRoot=${EvoRoot:-/tmp/alvero-root} EvoFbSrv=${EvoFbSrv:-127.0.0.1} EvoAz=${EvoAz:-0}
[ -f "$EvoRoot/Az0/Dati/EVOLUTION.FDB" ] && grep -qx "Az0Dati = $EvoRoot/Az0/Dati/EVOLUTION.FDB" /etc/firebird/3.0/databases.conf \
  || bash "$HERE/evo-root.sh" "$EvoRoot" 1 >/dev/null
dotnet build "$REPO/ALVERO.sln" -v q -nologo >/dev/null
bash "$HERE/pec.sh"
# The WooCommerce shop's stand-in (where the sample ECOMMERCE row points), left running for later runs.
up() { (exec 3<>/dev/tcp/127.0.0.1/8780) 2>/dev/null; }
up || { setsid dotnet "$HERE/WooShop/bin/Debug/net10.0/WooShop.dll" --urls http://127.0.0.1:8780 >"$EvoRoot/WooShop.log" 2>&1 </dev/null &
  for _ in {1..100}; do up && break; sleep 0.2; done; }
export AlveroUIBin=${AlveroUIBin:-$HERE/AlveroUI/bin/Debug/net10.0/AlveroUI} PATH="$HERE:$PATH"  # xdg-open: the desktop's editor
exec dotnet "$HERE/EvoHost/bin/Debug/net10.0/EvoHost.dll" "$REPO/bin/Debug/net10.0/ALVERO.dll" "$@"
