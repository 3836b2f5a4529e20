#!/usr/bin/env bash
# Installs (Debian packages, as root) and starts what recapweb needs on this machine:
# MariaDB with db/schema.sql loaded and user recap/recap, the SMTP server on 127.0.0.1:2525
# (aiosmtpd, each mail printed to $SMTP_LOG) and the Firebase stand-in stubs/fcm on 127.0.0.1:5055.
# Safe to run again: what already runs is left alone.
set -e
cd "$(dirname "$0")/.."
LOGDIR=${RECAPWEB_LOGDIR:-/tmp/recapweb}
export SMTP_LOG=${SMTP_LOG:-$LOGDIR/smtp.log}
export FCM_STUB_LOG=${FCM_STUB_LOG:-/tmp/recapweb-fcm/messages.jsonl}
mkdir -p "$LOGDIR" "$(dirname "$FCM_STUB_LOG")"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
# wait_port PORT SECONDS PID: until the port answers, while the process that should open it lives
wait_port() {
  for _ in $(seq 1 "$2"); do
    listening "$1" && return 0
    kill -0 "$3" 2>/dev/null || break
    sleep 1
  done
  echo "nothing listens on port $1 (see $LOGDIR)" >&2; return 1
}

missing=""
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || missing="$missing python3-aiosmtpd"
command -v ffmpeg >/dev/null || missing="$missing ffmpeg"
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >"$LOGDIR/apt.log"
fi

# MariaDB (no systemd here: mysqld_safe in the background)
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >"$LOGDIR/mariadb-install.log" 2>&1
  nohup mysqld_safe >"$LOGDIR/mariadb.log" 2>&1 &
  for _ in $(seq 1 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
  mariadb-admin ping --silent >/dev/null
fi
mariadb <<'SQL'
CREATE USER IF NOT EXISTS 'recap'@'localhost' IDENTIFIED BY 'recap';
CREATE USER IF NOT EXISTS 'recap'@'127.0.0.1' IDENTIFIED BY 'recap';
GRANT ALL PRIVILEGES ON recap.* TO 'recap'@'localhost';
GRANT ALL PRIVILEGES ON recap.* TO 'recap'@'127.0.0.1';
SQL
mariadb <db/schema.sql

# SMTP server: Debian's aiosmtpd prints every mail it receives
if ! listening 2525; then
  nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >>"$SMTP_LOG" 2>&1 &
  wait_port 2525 30 $!
fi

# Firebase stand-in
if ! listening 5055; then
  nohup dotnet run --project stubs/fcm --urls http://127.0.0.1:5055 >"$LOGDIR/fcm.log" 2>&1 &
  wait_port 5055 300 $!
fi
