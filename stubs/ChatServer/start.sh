#!/usr/bin/env bash
# Starts the chat server stand-in (chat_server.py) in the background on https://localhost:${CHAT_PORT:-8443},
# first making a certificate for localhost and having Mono trust it (cert-sync --user).
# Writes its pid to artifacts/chatserver/pid; stop it with: kill $(cat artifacts/chatserver/pid)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="$here/../../artifacts/chatserver"
port="${CHAT_PORT:-8443}"
mkdir -p "$state"
if [ ! -f "$state/server.crt" ]; then
    # A subject of its own for each certificate made: Mono's store keeps certificates by subject
    # hash and would pass over a new one under an old name.
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/O=PT chat server $(date +%s%N)" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$state/server.key" -out "$state/server.crt" 2>/dev/null
fi
cert-sync --quiet --user "$state/server.crt"
if [ -f "$state/pid" ] && kill -0 "$(cat "$state/pid")" 2>/dev/null; then
    kill "$(cat "$state/pid")"
fi
python3 "$here/chat_server.py" "$port" "$state/server.crt" "$state/server.key" >"$state/server.log" 2>&1 &
echo $! > "$state/pid"
for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then exit 0; fi
    sleep 0.1
done
echo "chat server did not start; see $state/server.log" >&2
exit 1
