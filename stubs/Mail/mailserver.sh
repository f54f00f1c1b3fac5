#!/usr/bin/env bash
# A real mail server for runs and tests: IMAP from Debian's dovecot (dovecot-imapd) and SMTP submission, on
# loopback ports, with plain-password test users, all in one folder.
#
#   mailserver.sh start DIR [IMAP_PORT [SMTP_PORT [ISPDB_PORT [ADDRESS:PASSWORD ...]]]]
#                                           (defaults 1143 1587 1180 me@example.test:secret)
#   mailserver.sh stop DIR
#
# Both take STARTTLS (MailHub connects so to ports other than 993/465) with a certificate for
# localhost/127.0.0.1 from a test CA made in DIR; the CA goes into Mono's certificate store of the current
# user (Trust) so that MailKit accepts it, and `stop` takes it out again. Users log in with their address
# and password (dovecot's passwd-file). SMTP is SmtpStandIn.exe beside this script (Debian 12's OpenSMTPD
# fails its TLS handshakes under OpenSSL 3; see SmtpStandIn.cs): it hands each message for a user here to
# dovecot-lda, which files it into the maildir that dovecot serves (DIR/mail/ADDRESS). Everything runs as
# the current user; as root the mail belongs to `nobody`. The receiver also answers for Thunderbird's ISPDB
# (WELVAVEL_ISPDB_URL=http://127.0.0.1:ISPDB_PORT/v1.1/) with this server for the users' domains.
# Logs: DIR/dovecot.log, DIR/smtp.log.
set -euo pipefail

cmd=${1:-}; dir=${2:-}
[ -n "$cmd" ] && [ -n "$dir" ] || { sed -n '5,7p' "$0" | sed 's/^# *//' >&2; exit 2; }
mkdir -p "$dir"; dir=$(cd "$dir" && pwd)

# Ends a process by its pid file and waits (at most 5 s) until it is gone.
end() {
  local pid; pid=$(cat "$1" 2>/dev/null) || return 0
  kill "$pid" 2>/dev/null || return 0
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || return 0; sleep 0.1; done
}

# Mono's TLS (BoringSSL) trusts the PEM files of this folder, named by subject hash, for the current user.
trust=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust

stop() {
  end "$dir/smtp.pid"; end "$dir/run/master.pid"
  [ -f "$dir/ca.crt" ] && rm -f "$trust/$(openssl x509 -in "$dir/ca.crt" -noout -hash).0"
  rm -f "$dir/smtp.pid"
}

case "$cmd" in
  stop) stop; exit 0 ;;
  start) ;;
  *) echo "unknown command: $cmd" >&2; exit 2 ;;
esac

imap_port=${3:-1143}; smtp_port=${4:-1587}; ispdb_port=${5:-1180}
shift $(( $# < 5 ? $# : 5 ))
users=("$@"); [ ${#users[@]} -gt 0 ] || users=("me@example.test:secret")
stop

if [ "$(id -u)" = 0 ]; then
  mail_user=nobody; internal_user=dovecot; login_user=dovenull
  chmod 755 "$dir"
else
  mail_user=$(id -un); internal_user=$mail_user; login_user=$mail_user
fi
mail_uid=$(id -u "$mail_user"); mail_gid=$(id -g "$mail_user")
mkdir -p "$dir/run" "$dir/state" "$dir/mail"

# Test CA and the server's certificate (localhost, 127.0.0.1), made once per folder.
if [ ! -f "$dir/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Welvavel test mail CA $(echo "$dir $RANDOM" | md5sum | cut -c1-12)" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$dir/server.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 30 \
    -extfile "$dir/server.ext" -out "$dir/server.crt" 2>/dev/null
  # The same certificate and key for the SMTP receiver (.NET reads PKCS#12 with the older ciphers).
  openssl pkcs12 -export -in "$dir/server.crt" -inkey "$dir/server.key" -out "$dir/server.pfx" -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
mkdir -p "$trust" && cp "$dir/ca.crt" "$trust/$(openssl x509 -in "$dir/ca.crt" -noout -hash).0"

# Users: dovecot's passwd-file (plain passwords), which the SMTP receiver reads too.
: > "$dir/users"
for u in "${users[@]}"; do
  address=${u%%:*}; password=${u#*:}
  echo "$address:{PLAIN}$password" >> "$dir/users"
  mkdir -p "$dir/mail/$address"/{cur,new,tmp}
done
chown -R "$mail_uid:$mail_gid" "$dir/mail"

cat > "$dir/dovecot.conf" <<CONF
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
instance_name = welvavel-$imap_port
protocols = imap
listen = 127.0.0.1
default_internal_user = $internal_user
default_login_user = $login_user
first_valid_uid = $mail_uid
last_valid_uid = $mail_uid
ssl = yes
ssl_cert = <$dir/server.crt
ssl_key = <$dir/server.key
disable_plaintext_auth = yes
auth_mechanisms = plain
# a wrong password is answered at once (a test server: no brute-force pause)
auth_failure_delay = 0
mail_location = maildir:$dir/mail/%u
# IDLE looks at the mailbox every second (new mail shows at once even where inotify is missing)
mailbox_idle_check_interval = 1 secs
passdb {
  driver = passwd-file
  args = $dir/users
}
userdb {
  driver = static
  args = uid=$mail_uid gid=$mail_gid home=$dir/mail/%u
}
namespace inbox {
  inbox = yes
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
}
service imap-login {
  chroot =
  inet_listener imap {
    address = 127.0.0.1
    port = $imap_port
  }
  inet_listener imaps {
    port = 0
  }
}
service anvil {
  chroot =
}
CONF
[ "$(id -u)" = 0 ] || printf 'service auth {\n  user = %s\n}\nservice log {\n  user = %s\n}\n' "$mail_user" "$mail_user" >> "$dir/dovecot.conf"
dovecot -c "$dir/dovecot.conf" </dev/null >>"$dir/dovecot.log" 2>&1

smtp=$(dirname "$0")/bin/Debug/net48/SmtpStandIn.exe
[ -f "$smtp" ] || dotnet build "$(dirname "$0")/Mail.csproj" -nologo -v:q >/dev/null
mono "$smtp" "$smtp_port" "$dir" "$ispdb_port" "$imap_port" </dev/null >"$dir/smtp.log" 2>&1 &
echo $! > "$dir/smtp.pid"

# Ready when both answer.
for _ in $(seq 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$imap_port") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$smtp_port") 2>/dev/null; then
    echo "IMAP 127.0.0.1:$imap_port, SMTP 127.0.0.1:$smtp_port (STARTTLS), ISPDB http://127.0.0.1:$ispdb_port/v1.1/, users: ${users[*]%%:*}"; exit 0
  fi
  sleep 0.2
done
echo "mail server did not start; see $dir/dovecot.log and $dir/smtp.log" >&2
cat "$dir/smtp.log" >&2; tail -5 "$dir/dovecot.log" >&2 || true
stop; exit 1
