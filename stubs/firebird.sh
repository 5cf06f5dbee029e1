#!/usr/bin/env bash
# Stand-in setup for the ERP's Firebird server: Debian's real firebird3.0-server, run without
# systemd on 127.0.0.1:3050, SYSDBA password from $EvoFbSrvPassword (default masterkey).
set -euo pipefail
PW=${EvoFbSrvPassword:-masterkey}
ETC=/etc/firebird/3.0 RUN=/var/run/firebird3.0
up() { fbsvcmgr 127.0.0.1/3050:service_mgr -user SYSDBA -password "$PW" info_server_version >/dev/null 2>&1; }
command -v fbsvcmgr >/dev/null && up && exit 0
if ! [ -x /usr/sbin/fbguard ] || ! command -v isql-fb >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends firebird3.0-server firebird3.0-utils >/dev/null
fi
conf() { sed -i "/^[[:space:]]*$1[[:space:]]*=/d" $ETC/firebird.conf; echo "$1 = $2" >>$ETC/firebird.conf; }
conf RemoteBindAddress 127.0.0.1
conf RemoteServicePort 3050
conf DatabaseAccess Full
conf AuthServer "Srp256, Srp"
conf UserManager Srp
conf WireCrypt Enabled
# a server left running (e.g. started by the package) may hold another password or old settings
start-stop-daemon --stop --quiet --oknodo --retry 10 --exec /usr/sbin/fbguard
start-stop-daemon --stop --quiet --oknodo --retry 15 --exec /usr/sbin/firebird
install -d -o firebird -g firebird -m 0770 $RUN /tmp/firebird /var/log/firebird
chown -R firebird:firebird /tmp/firebird
echo "CREATE OR ALTER USER SYSDBA PASSWORD '${PW//\'/\'\'}' USING PLUGIN Srp;" |
  runuser -u firebird -- isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
[ -f $ETC/SYSDBA.password ] && sed -i "/^ISC_PASSWORD=/c\\ISC_PASSWORD=\"$PW\"" $ETC/SYSDBA.password
start-stop-daemon --start --quiet --chuid firebird --exec /usr/sbin/fbguard -- -daemon -forever -pidfile $RUN/firebird.pid
for _ in $(seq 60); do up && exit 0; sleep 0.5; done
echo "firebird.sh: server did not answer on 127.0.0.1:3050" >&2; exit 1
