#!/usr/bin/env bash
# services.sh start|stop|env - the real services the tests and runs use, on loopback, as root, without systemd
# RabbitMQ (TLS 5671, plain 5672), MariaDB 3306, Samba AD DC, OpenSSH 2222.
# All state lives under $SERVICES_DIR (default <repo>/.services); `start` writes $SERVICES_DIR/services.env.
set -euo pipefail
S=${SERVICES_DIR:-$(cd "$(dirname "$0")/.." && pwd)/.services}
case "$S" in /*) ;; *) S=$PWD/$S ;; esac
P=$S/pids CERTS=$S/certs RMQ=$S/rabbitmq MDB=$S/mariadb AD=$S/ad SSHD=$S/ssh
RMQ_USER=${RMQ_USER:-dorrivio} RMQ_PASS=${RMQ_PASS:-dorrivio-pass}
DB_NAME=${DB_NAME:-LaunchPad} DB_USER=${DB_USER:-dorrivio} DB_PASS=${DB_PASS:-dorrivio-pass}
REALM=CORP.EXAMPLE.TEST DOMAIN=CORP AD_ADMIN_PW='Passw0rd!Admin' BASE_DN=DC=corp,DC=example,DC=test
SSH_PASS='Tunnel#Pass1'
CA_NAME=dorrivio-test-ca-$(printf %s "$S" | sha1sum | cut -c1-8)   # one trust-store entry per state folder
die() { echo "services.sh: ERROR: $*" >&2; exit 1; }
stime() { sed 's/.*) //' "/proc/$1/stat" 2>/dev/null | cut -d' ' -f20; }   # start time: tells a reused pid apart
running() { local pid st; read -r pid st 2>/dev/null < "$P/$1.pid" && [ -n "$st" ] && [ "$(stime "$pid")" = "$st" ]; }
bg() { # name log cmd... : own session (so stop can end the whole group), no stdin, output to a log
  local n=$1 log=$2; shift 2; setsid "$@" </dev/null >"$log" 2>&1 & echo "$! $(stime $!)" > "$P/$n.pid"; }
wait_for() { # name timeout-s check... : poll until the check passes, fail early if the process died
  local n=$1 end=$(( $(date +%s) + $2 )); shift 2
  until "$@" >/dev/null 2>&1; do
    running "$n" || die "$n exited (logs under $S)"; [ "$(date +%s)" -lt "$end" ] || die "$n not ready in time"; sleep 0.2
  done; }
stop_one() { # TERM the process group the pid leads, KILL it after 30 s
  local f=$P/$1.pid pid; [ -s "$f" ] || return 0; pid=$(cut -d' ' -f1 "$f")
  if running "$1"; then
    kill -TERM -- "-$pid" 2>/dev/null || kill -TERM "$pid"
    for _ in $(seq 150); do kill -0 -- "-$pid" 2>/dev/null || kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -KILL -- "-$pid" 2>/dev/null || true; echo "stopped $1 (pid $pid)"
  fi; rm -f "$f"; }

case "${1:-}" in
env) echo "$S/services.env"; exit 0 ;;
stop) for n in sshd samba mariadb rabbitmq epmd; do stop_one $n; done; exit 0 ;;
rmq-user) # rmq-user NAME PASS: a broker user with rights on "/" and unsecured_vhost (a registered connector's userGuid)
  export HOME=$S/rabbitmq/home RABBITMQ_NODENAME=rabbit@localhost ERL_EPMD_ADDRESS=127.0.0.1
  /usr/lib/rabbitmq/bin/rabbitmqctl -q add_user "$2" "$3" >/dev/null 2>&1 || /usr/lib/rabbitmq/bin/rabbitmqctl -q change_password "$2" "$3"
  for vh in / unsecured_vhost; do /usr/lib/rabbitmq/bin/rabbitmqctl -q set_permissions -p "$vh" "$2" '.*' '.*' '.*'; done; exit 0 ;;
start) ;;
*) die "usage: $0 start|stop|env|rmq-user NAME PASS" ;;
esac
[ "$(id -u)" = 0 ] || die "must run as root"
unset MYSQL_HOST MYSQL_TCP_PORT MYSQL_UNIX_PORT MYSQL_PWD   # the mariadb client would obey them
mkdir -p "$P" "$CERTS" "$RMQ"/{home,mnesia,log} "$MDB"/{data,run,log} "$SSHD"

# ---- packages (a temporary policy-rc.d keeps the package scripts from starting system-wide services)
need=()
for p in rabbitmq-server mariadb-server mariadb-client openssl ca-certificates iproute2 samba-ad-dc samba-ad-provision \
         ldap-utils libldap-2.5-0 openssh-server; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || need+=("$p")
done
if ((${#need[@]})); then
  own_policy=
  [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod 755 /usr/sbin/policy-rc.d; own_policy=1; }
  export DEBIAN_FRONTEND=noninteractive
  { apt-get -o DPkg::Lock::Timeout=300 update -qq &&
    apt-get -o DPkg::Lock::Timeout=300 install -y -qq --no-install-recommends "${need[@]}"; } >"$S/apt.log" 2>&1 \
    || { [ -z "$own_policy" ] || rm -f /usr/sbin/policy-rc.d; tail -30 "$S/apt.log"; die "apt-get failed"; }
  [ -z "$own_policy" ] || rm -f /usr/sbin/policy-rc.d
fi

# ---- one test CA (trusted system-wide: .NET and libldap read it) signing the RabbitMQ and the Samba certificates
cert() { # name subject-CN SAN
  [ -s "$CERTS/$1.pem" ] && return
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout "$CERTS/$1.key" -out "$CERTS/$1.csr" -subj "/CN=$2" 2>/dev/null
  printf 'basicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "$3" > "$CERTS/$1.ext"
  openssl x509 -req -sha256 -days 825 -in "$CERTS/$1.csr" -CA "$CERTS/ca.pem" -CAkey "$CERTS/ca.key" -CAcreateserial \
    -out "$CERTS/$1.pem" -extfile "$CERTS/$1.ext" 2>/dev/null
  chmod 600 "$CERTS/$1.key"; }
[ -s "$CERTS/ca.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$CERTS/ca.key" -out "$CERTS/ca.pem" \
  -subj "/CN=DORRIVIO Test CA $CA_NAME" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
chmod 600 "$CERTS/ca.key"
cert rmq localhost "DNS:localhost,IP:127.0.0.1"
realm_lc=${REALM,,}; hn=$(hostname)
# the directory's names, as the connector's configs name its domain and controllers, are this machine
grep -q " dc1.$realm_lc" /etc/hosts || echo "127.0.0.1 $realm_lc dc1.$realm_lc" >> /etc/hosts
cert ad "dc1.$realm_lc" "DNS:dc1.$realm_lc,DNS:$realm_lc,DNS:localhost,DNS:$hn,IP:127.0.0.1,IP:::1"
# the download sites ElsaRix names in fixed https URLs (no setting) are the cloud stand-in on this machine
grep -q " downloads.example" /etc/hosts || echo "127.0.0.1 downloads.example stable-downloads.example" >> /etc/hosts
cert cloud downloads.example "DNS:downloads.example,DNS:stable-downloads.example"
if ! cmp -s "$CERTS/ca.pem" "/usr/local/share/ca-certificates/$CA_NAME.crt"; then
  cp "$CERTS/ca.pem" "/usr/local/share/ca-certificates/$CA_NAME.crt"
  update-ca-certificates >/dev/null 2>&1 || die "update-ca-certificates failed"
fi

# ---- RabbitMQ: run as root from /usr/lib/rabbitmq/bin (the /usr/sbin wrapper switches user), state under $RMQ
[ -s "$RMQ/home/.erlang.cookie" ] || { head -c 24 /dev/urandom | sha256sum | cut -c1-32 > "$RMQ/home/.erlang.cookie"; chmod 400 "$RMQ/home/.erlang.cookie"; }
chmod 700 "$RMQ/home"
cat > "$RMQ/rabbitmq.conf" <<EOF
listeners.tcp.1 = 127.0.0.1:5672
listeners.ssl.1 = 127.0.0.1:5671
listeners.ssl.2 = 127.0.0.2:5671
ssl_options.cacertfile = $CERTS/ca.pem
ssl_options.certfile = $CERTS/rmq.pem
ssl_options.keyfile = $CERTS/rmq.key
ssl_options.verify = verify_none
ssl_options.fail_if_no_peer_cert = false
ssl_options.versions.1 = tlsv1.2
ssl_options.versions.2 = tlsv1.3
loopback_users = none
log.console = false
EOF
echo '[].' > "$RMQ/enabled_plugins"
export HOME=$RMQ/home RABBITMQ_CONF_ENV_FILE=/dev/null RABBITMQ_NODENAME=rabbit@localhost RABBITMQ_CONFIG_FILE=$RMQ/rabbitmq.conf \
  RABBITMQ_ENABLED_PLUGINS_FILE=$RMQ/enabled_plugins RABBITMQ_MNESIA_BASE=$RMQ/mnesia RABBITMQ_LOG_BASE=$RMQ/log \
  RABBITMQ_PID_FILE=$RMQ/rabbit.pid ERL_EPMD_ADDRESS=127.0.0.1 \
  RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
RMQCTL=/usr/lib/rabbitmq/bin/rabbitmqctl
if ! running rabbitmq; then
  ss -ltn "sport = :4369" | grep -q LISTEN || bg epmd "$RMQ/log/epmd.log" /usr/bin/epmd -address 127.0.0.1
  rm -f "$RMQ/rabbit.pid"; bg rabbitmq "$RMQ/log/stdout.log" /usr/lib/rabbitmq/bin/rabbitmq-server
fi

# ---- MariaDB (lower_case_table_names=1: the code spells tempGroupCache three ways; skip-name-resolve: users need '%')
cat > "$MDB/my.cnf" <<EOF
[mariadbd]
user=root
datadir=$MDB/data
socket=$MDB/run/mysqld.sock
pid-file=$MDB/run/mysqld.pid
port=3306
bind-address=127.0.0.1
lower_case_table_names=1
skip-name-resolve
log-error=$MDB/log/error.log
character-set-server=utf8mb4
collation-server=utf8mb4_general_ci
[client]
socket=$MDB/run/mysqld.sock
EOF
[ -d "$MDB/data/mysql" ] || mariadb-install-db --defaults-file="$MDB/my.cnf" --auth-root-authentication-method=socket \
  --skip-test-db >"$MDB/log/install-db.log" 2>&1 || die "mariadb-install-db failed (see $MDB/log/install-db.log)"
running mariadb || bg mariadb "$MDB/log/stdout.log" /usr/sbin/mariadbd --defaults-file="$MDB/my.cnf"

# ---- Samba AD DC: a fresh domain each start (provision drops the two smb.conf settings: added after), seeded
start_ad() {
  for port in 88 389 636 3268; do ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || die "port $port on 127.0.0.1 is in use"; done
  rm -rf "$AD"; mkdir -p "$AD"/{run,log}
  samba-tool domain provision --targetdir="$AD" --realm="$REALM" --domain="$DOMAIN" --server-role=dc \
    --dns-backend=SAMBA_INTERNAL --host-name=dc1 --adminpass="$AD_ADMIN_PW" \
    --option="interfaces = lo" --option="bind interfaces only = yes" --option="server services = ldap, cldap, kdc, rpc" \
    --option="pid directory = $AD/run" --option="ncalrpc dir = $AD/run/ncalrpc" \
    --option="winbindd socket directory = $AD/run/winbindd" --option="ntp signd socket directory = $AD/run/ntp_signd" \
    --option="log file = $AD/log/log.%m" --option="tls keyfile = $CERTS/ad.key" \
    --option="tls certfile = $CERTS/ad.pem" --option="tls cafile = $CERTS/ca.pem" >"$AD/provision.log" 2>&1 \
    || die "samba provision failed (see $AD/provision.log)"
  local conf=$AD/etc/smb.conf
  sed -i '/dns forwarder/d' "$conf"
  sed -i '/^\[global\]/a\\tldap server require strong auth = no\n\told password allowed period = 0' "$conf"
  [ "$(testparm -s --parameter-name='old password allowed period' "$conf" 2>/dev/null)" = 0 ] || die "smb.conf edit failed"
  samba_tool() { samba-tool "$@" -s "$conf" >/dev/null; }
  samba_tool domain passwordsettings set --min-pwd-age=0 --complexity=on --account-lockout-threshold=3 \
    --account-lockout-duration=1 --reset-account-lockout-after=1
  samba_tool user create alice 'Alice#Pass1' --given-name=Alice --surname=Anders --mail-address="alice.anders@$realm_lc"
  samba_tool user rename alice --upn="alice.anders@$realm_lc"
  samba_tool user create bob 'Bob#Pass1' --given-name=Bob --surname=Baker
  samba_tool user create carol 'Carol#Pass1' --given-name=Carol --surname=Clark
  samba_tool user disable carol
  samba_tool group add Engineering --description="Engineering"
  samba_tool group add Staff --description="All staff"
  samba_tool group addmembers Engineering alice
  samba_tool group addmembers Staff Engineering,bob
  bg samba "$AD/log/samba.out" samba --foreground --no-process-group -s "$conf" --debug-stdout -d1
  wait_for samba 60 sh -c "ldapsearch -x -H ldaps://127.0.0.1 -D 'administrator@$REALM' -w '$AD_ADMIN_PW' -s base -b '$BASE_DN' dn &&
    ldapsearch -x -H ldap://127.0.0.1 -s base -b '' defaultNamingContext"
}
ad_job=
running samba || { start_ad >"$S/ad-start.log" 2>&1 & ad_job=$!; }
trap '[ -z "$ad_job" ] || wait "$ad_job" 2>/dev/null || true' EXIT   # a failed start ends only after the AD job did

# ---- OpenSSH on 127.0.0.1:2222 (own config and host key) for user tunnel (password and ed25519 key)
id tunnel >/dev/null 2>&1 || useradd -m -s /bin/bash tunnel
echo "tunnel:$SSH_PASS" | chpasswd
[ -s "$SSHD/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$SSHD/host_ed25519"
[ -s "$SSHD/tunnel_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C tunnel -f "$SSHD/tunnel_ed25519"
install -d -m 700 -o tunnel -g tunnel ~tunnel/.ssh
install -m 600 -o tunnel -g tunnel "$SSHD/tunnel_ed25519.pub" ~tunnel/.ssh/authorized_keys
cat > "$SSHD/sshd_config" <<EOF
Port 2222
ListenAddress 127.0.0.1
HostKey $SSHD/host_ed25519
PidFile none
UsePAM no
PasswordAuthentication yes
PubkeyAuthentication yes
AllowTcpForwarding yes
EOF
mkdir -p /run/sshd
running sshd || bg sshd "$SSHD/sshd.log" /usr/sbin/sshd -D -e -f "$SSHD/sshd_config"

# ---- wait for all, then users
wait_for mariadb 120 mariadb-admin --defaults-file="$MDB/my.cnf" ping
mariadb --defaults-file="$MDB/my.cnf" -uroot <<EOF
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$DB_USER'@'%' IDENTIFIED BY '$DB_PASS';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'%';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'localhost';
GRANT ALL PRIVILEGES ON \`${DB_NAME}\\_%\`.* TO '$DB_USER'@'%';   -- a fresh database per service test (DBMigrator)
GRANT ALL PRIVILEGES ON \`${DB_NAME}\\_%\`.* TO '$DB_USER'@'localhost';
EOF
wait_for rabbitmq 120 sh -c "[ -s '$RMQ/rabbit.pid' ] && $RMQCTL -q await_startup --timeout 10"
$RMQCTL -q list_users | awk '{print $1}' | grep -qx "$RMQ_USER" && $RMQCTL -q change_password "$RMQ_USER" "$RMQ_PASS" \
  || $RMQCTL -q add_user "$RMQ_USER" "$RMQ_PASS"
$RMQCTL -q list_vhosts | grep -qx unsecured_vhost || $RMQCTL -q add_vhost unsecured_vhost
for vh in / unsecured_vhost; do $RMQCTL -q set_permissions -p "$vh" "$RMQ_USER" '.*' '.*' '.*'; done
$RMQCTL -q set_user_tags "$RMQ_USER" administrator
echo | timeout 10 openssl s_client -connect 127.0.0.1:5671 -verify_hostname localhost -verify_return_error \
  -CApath /etc/ssl/certs >"$S/s_client.log" 2>&1 || die "TLS check on 5671 failed (see $S/s_client.log)"
wait_for sshd 30 sh -c "ss -ltn 'sport = :2222' | grep -q LISTEN"
[ -z "$ad_job" ] || wait "$ad_job" || { tail -20 "$S/ad-start.log"; die "Samba AD failed to start"; }

cat > "$S/services.env" <<EOF
export RMQ_HOST=localhost RMQ_TLS_PORT=5671 RMQ_USER='$RMQ_USER' RMQ_PASS='$RMQ_PASS' RMQ_VHOST=/ RMQ_MISMATCH_HOST=127.0.0.2
export RMQ_CA_PEM='$CERTS/ca.pem' RMQ_SERVER_CERT_SHA1=$(openssl x509 -in "$CERTS/rmq.pem" -noout -fingerprint -sha1 | cut -d= -f2 | tr -d :)
export DB_HOST=127.0.0.1 DB_PORT=3306 DB_NAME='$DB_NAME' DB_USER='$DB_USER' DB_PASS='$DB_PASS'
export AD_HOST=127.0.0.1 AD_LDAP_PORT=389 AD_LDAPS_PORT=636 AD_GC_PORT=3268 AD_REALM=$REALM AD_DOMAIN=$DOMAIN
export AD_BASE_DN='$BASE_DN' AD_ADMIN_UPN='administrator@$REALM' AD_ADMIN_PW='$AD_ADMIN_PW' AD_CA_CERT='$CERTS/ca.pem'
export CLOUD_TLS_CERT='$CERTS/cloud.pem' CLOUD_TLS_KEY='$CERTS/cloud.key'
export SSH_HOST=127.0.0.1 SSH_PORT=2222 SSH_USER=tunnel SSH_PASS='$SSH_PASS' SSH_KEY='$SSHD/tunnel_ed25519'
EOF
echo "SERVICES READY (env: $S/services.env)"
