#!/usr/bin/env bash
# Stand-in for an ERP (Evo) install root: lays ROOT/Az0 with a stand-in EVOLUTION.FDB (only what
# ALVERO reads, see evo/EVOLUTION.sql) on the local Firebird server, plus server aliases.
# Usage: evo-root.sh ROOT [ANNO]   (run stubs/firebird.sh first)
set -euo pipefail
[ $# -ge 1 ] || { echo "usage: $0 ROOT [ANNO]" >&2; exit 2; }
HERE=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"; ROOT=$(cd "$1" && pwd); ANNO=${2:-}
PW=${EvoFbSrvPassword:-masterkey} CONF=/etc/firebird/3.0/databases.conf
[ -d "$HERE/root" ] && cp -a "$HERE/root/." "$ROOT/"
mkdir -p "$ROOT/Az0/eCommerce"  # the shops' settings, CalvoVo[id].ini
mkfdb() { # alias, folder
  local dir="$ROOT/Az0/$2" f="$ROOT/Az0/$2/EVOLUTION.FDB"
  mkdir -p "$dir"; chown -R firebird:firebird "$ROOT"; rm -f "$f"
  { echo "SET NAMES UTF8; SET SQL DIALECT 3;"
    echo "CREATE DATABASE '127.0.0.1/3050:$f' USER 'SYSDBA' PASSWORD '${PW//\'/\'\'}' PAGE_SIZE 8192 DEFAULT CHARACTER SET WIN1252;"
    cat "$HERE/evo/EVOLUTION.sql"; } | isql-fb -q -b
  local m; m=$(stat -c %Y $CONF)
  sed -i "/^[[:space:]]*$1[[:space:]]*=/d" $CONF; echo "$1 = $f" >>$CONF
  # the server rereads the file only when its mtime (in seconds) moves on
  [ "$(stat -c %Y $CONF)" -gt "$m" ] || touch -d "@$((m + 1))" $CONF
}
mkfdb Az0Dati Dati
[ -n "$ANNO" ] && mkfdb "Az0Anno$ANNO" "Anno$ANNO"
chown -R firebird:firebird "$ROOT"
echo "$ROOT"
