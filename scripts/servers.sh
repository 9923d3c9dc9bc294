#!/usr/bin/env bash
# Installs (apt-get) what is missing, starts the local test servers on 127.0.0.1 in a
# temporary folder, runs the given command with their settings in the environment, then
# stops the servers by process id.
#   bash scripts/servers.sh dotnet test tests/NetHelpers.Tests
# Servers: OpenSSH's sshd (SFTP, internal-sftp), tinyproxy (HTTP proxy to that sshd),
# pyftpdlib (anonymous, writable FTP folder), aiosmtpd (stores each mail in a Maildir).
set -eu
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo

need=
for p in mono-devel openssh-server python3-pyftpdlib python3-aiosmtpd tinyproxy; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  $SUDO apt-get update -qq
  $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi

export SFTP_HOST=127.0.0.1 SFTP_PORT=${SFTP_PORT:-22022} SFTP_USER=${SFTP_USER:-sftptest}
export SFTP_PASSWORD=${SFTP_PASSWORD:-sftp-test-pw} SFTP_KEY_PASSWORD=${SFTP_KEY_PASSWORD:-key-test-pw}
export SFTP_PROXY=127.0.0.1:${PROXY_PORT:-22080}
FTP_PORT=${FTP_PORT:-22021}; SMTP_PORT=${SMTP_PORT:-22025}
export FTP_URL=ftp://127.0.0.1:$FTP_PORT SMTP_SERVER=127.0.0.1:$SMTP_PORT

dir=$(mktemp -d)
chmod 755 "$dir"
export SFTP_KEY=$dir/id_rsa SFTP_KEY_ENCRYPTED=$dir/id_rsa_enc FTP_DIR=$dir/ftp SMTP_MAILDIR=$dir/mail
pids=()
stop() { for pid in "${pids[@]}"; do $SUDO kill "$pid" 2>/dev/null || true; done; $SUDO rm -rf "$dir"; }
trap stop EXIT

# sshd: own config and host key; the test account logs in with its password or a key file
id "$SFTP_USER" >/dev/null 2>&1 || $SUDO useradd -M -s /usr/sbin/nologin "$SFTP_USER"
mkdir -p "$dir/home" "$FTP_DIR"
$SUDO usermod -d "$dir/home" "$SFTP_USER"
$SUDO chown "$SFTP_USER" "$dir/home"
echo "$SFTP_USER:$SFTP_PASSWORD" | $SUDO chpasswd
ssh-keygen -q -t rsa -N '' -f "$dir/host_key"
export SFTP_HOST_KEY=$(ssh-keygen -l -f "$dir/host_key.pub" | cut -d' ' -f2)
ssh-keygen -q -t rsa -m PEM -N '' -f "$SFTP_KEY"
ssh-keygen -q -t rsa -m PEM -N "$SFTP_KEY_PASSWORD" -f "$SFTP_KEY_ENCRYPTED"
cat "$SFTP_KEY.pub" "$SFTP_KEY_ENCRYPTED.pub" > "$dir/authorized_keys"
cat > "$dir/sshd_config" <<CONF
Port $SFTP_PORT
ListenAddress 127.0.0.1
HostKey $dir/host_key
PidFile $dir/sshd.pid
UsePAM no
PasswordAuthentication yes
PubkeyAuthentication yes
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
AllowUsers $SFTP_USER
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CONF
$SUDO mkdir -p /run/sshd
$SUDO /usr/sbin/sshd -D -e -f "$dir/sshd_config" 2>"$dir/sshd.log" &
pids+=($!)

cat > "$dir/tinyproxy.conf" <<CONF
Port ${SFTP_PROXY#*:}
Listen 127.0.0.1
Timeout 60
Allow 127.0.0.1
ConnectPort $SFTP_PORT
CONF
tinyproxy -d -c "$dir/tinyproxy.conf" >"$dir/tinyproxy.log" 2>&1 &
pids+=($!)

/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$FTP_PORT" -w -d "$FTP_DIR" >"$dir/ftp.log" 2>&1 &
pids+=($!)

/usr/bin/python3 -m aiosmtpd -n -l "$SMTP_SERVER" -c aiosmtpd.handlers.Mailbox "$SMTP_MAILDIR" >"$dir/smtp.log" 2>&1 &
pids+=($!)

for port in "$SFTP_PORT" "${SFTP_PROXY#*:}" "$FTP_PORT" "$SMTP_PORT"; do
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { echo "no server on port $port" >&2; cat "$dir"/*.log >&2; exit 1; }
done

"$@"
