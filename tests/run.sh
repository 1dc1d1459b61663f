#!/usr/bin/env bash
# Builds EasyDB and runs every test. Installs what the tests need when it is missing (apt-get, as
# root), starts PostgreSQL, MariaDB and sshd on 127.0.0.1 with a test user each, then runs
# `dotnet test EasyDB.sln`. The servers keep their data under $EASYDB_TEST_DIR (/tmp/easydb-test).
set -euo pipefail
cd "$(dirname "$0")/.."
export EASYDB_TEST_DIR=${EASYDB_TEST_DIR:-/tmp/easydb-test}
export EASYDB_TEST_PG_PORT=${EASYDB_TEST_PG_PORT:-55432}
export EASYDB_TEST_MY_PORT=${EASYDB_TEST_MY_PORT:-53306}
export EASYDB_TEST_SSH_PORT=${EASYDB_TEST_SSH_PORT:-52222}
export EASYDB_TEST_SSH_KEY=$EASYDB_TEST_DIR/ssh/client_key
mkdir -p "$EASYDB_TEST_DIR"

missing=()
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server mariadb-client)
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || missing+=(postgresql postgresql-client)
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 1 60); do listening "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

# PostgreSQL: a private cluster owned by the postgres user.
if ! listening "$EASYDB_TEST_PG_PORT"; then
  bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
  pgdata=$EASYDB_TEST_DIR/pg
  if [ ! -f "$pgdata/PG_VERSION" ]; then
    rm -rf "$pgdata"; mkdir -p "$pgdata"; chown postgres: "$pgdata"
    echo postgres > "$EASYDB_TEST_DIR/pg.pw"; chown postgres: "$EASYDB_TEST_DIR/pg.pw"
    su postgres -c "$bin/initdb -D $pgdata -A scram-sha-256 --pwfile=$EASYDB_TEST_DIR/pg.pw -U postgres" >/dev/null
  fi
  su postgres -c "$bin/pg_ctl -D $pgdata -l $pgdata/log -o '-p $EASYDB_TEST_PG_PORT -k /tmp -c listen_addresses=127.0.0.1' start" >/dev/null
  wait_for "$EASYDB_TEST_PG_PORT"
  sleep 1
  PGPASSWORD=postgres psql -h 127.0.0.1 -p "$EASYDB_TEST_PG_PORT" -U postgres -qtc \
    "SELECT 1 FROM pg_roles WHERE rolname='easydb'" | grep -q 1 || PGPASSWORD=postgres psql -h 127.0.0.1 -p "$EASYDB_TEST_PG_PORT" -U postgres -q \
    -c "CREATE ROLE easydb LOGIN SUPERUSER PASSWORD 'easydb'" -c "CREATE DATABASE easydb_test OWNER easydb"
fi

# MariaDB: a private data folder run as the mysql user.
if ! listening "$EASYDB_TEST_MY_PORT"; then
  mydata=$EASYDB_TEST_DIR/mariadb
  if [ ! -d "$mydata/mysql" ]; then
    rm -rf "$mydata"; mkdir -p "$mydata"; chown mysql: "$mydata"
    mariadb-install-db --user=mysql --datadir="$mydata" --auth-root-authentication-method=normal >/dev/null
  fi
  (mariadbd --user=mysql --datadir="$mydata" --port="$EASYDB_TEST_MY_PORT" --bind-address=127.0.0.1 \
    --socket="$mydata/mariadb.sock" --pid-file="$mydata/mariadb.pid" --log-error="$mydata/error.log" &) 
  wait_for "$EASYDB_TEST_MY_PORT"
  sleep 1
fi
mariadb --socket="$EASYDB_TEST_DIR/mariadb/mariadb.sock" -uroot -e \
  "DELETE FROM mysql.global_priv WHERE User=''; FLUSH PRIVILEGES; CREATE USER IF NOT EXISTS 'easydb'@'%' IDENTIFIED BY 'easydb'; GRANT ALL ON *.* TO 'easydb'@'%' WITH GRANT OPTION; CREATE DATABASE IF NOT EXISTS easydb_test;"

# sshd: its own host key and config; the user easydbssh logs in by password or key.
if ! listening "$EASYDB_TEST_SSH_PORT"; then
  sshdir=$EASYDB_TEST_DIR/ssh
  mkdir -p "$sshdir" /run/sshd
  id easydbssh >/dev/null 2>&1 || useradd -m -s /bin/bash easydbssh
  echo 'easydbssh:easydb-ssh' | chpasswd
  [ -f "$sshdir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$sshdir/host_key"
  [ -f "$sshdir/client_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$sshdir/client_key"
  install -d -o easydbssh -m 700 ~easydbssh/.ssh
  install -o easydbssh -m 600 "$sshdir/client_key.pub" ~easydbssh/.ssh/authorized_keys
  cat > "$sshdir/sshd_config" <<CONF
Port $EASYDB_TEST_SSH_PORT
ListenAddress 127.0.0.1
HostKey $sshdir/host_key
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowTcpForwarding yes
PidFile $sshdir/sshd.pid
CONF
  /usr/sbin/sshd -f "$sshdir/sshd_config"
  wait_for "$EASYDB_TEST_SSH_PORT"
fi

dotnet test EasyDB.sln "$@"
