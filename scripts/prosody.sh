#!/usr/bin/env bash
# Starts Debian's Prosody as the XMPP server of this machine for the probe service: host localhost,
# plain TCP on port 5222, PLAIN authentication, and the accounts of the probe and of the
# controller that commands it (the ones in RallaRixService.exe.config and ProbeController.exe.config).
# Usage: scripts/prosody.sh [data folder]   (Prosody runs in the background; its log is in the folder)
set -euo pipefail
DATA="${1:-/tmp/rallarix-prosody}"
mkdir -p "$DATA/certs"
cat > "$DATA/prosody.cfg.lua" <<CFG
run_as_root = true
pidfile = "$DATA/prosody.pid"
data_path = "$DATA"
log = { info = "$DATA/prosody.log" }
modules_enabled = { "roster"; "saslauth"; "disco"; "ping" }
authentication = "internal_plain"
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
c2s_ports = { 5222 }
s2s_ports = { }
VirtualHost "localhost"
CFG
prosodyctl --config "$DATA/prosody.cfg.lua" register probe localhost probe-password
prosodyctl --config "$DATA/prosody.cfg.lua" register controller localhost controller-password
if [ -f "$DATA/prosody.pid" ] && kill -0 "$(cat "$DATA/prosody.pid")" 2>/dev/null; then
  exit 0
fi
nohup prosody --config "$DATA/prosody.cfg.lua" > "$DATA/prosody.out" 2>&1 &
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null && exit 0
  sleep 0.2
done
echo "Prosody did not start; see $DATA/prosody.log" >&2
exit 1
