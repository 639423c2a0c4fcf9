#!/bin/bash
# Starts (start) or stops (stop) the stand-in servers: stubs/server.py on 127.0.0.1:443 and the
# OBS Studio stand-in, run by a copy of python3 named obs64, on localhost:4455. Logs and pids go
# to STUBS_STATE. Before OBS starts, its obs-websocket config is written as the program's
# StartOBS writes it, when there is none. STUBS_STATE/bin goes on the program's PATH after
# stubs/bin.
here=$(cd "$(dirname "$0")" && pwd)
state=${STUBS_STATE:-/tmp/cydania-stubs}
mkdir -p "$state/bin"

stop() {
  for name in server obs; do
    if [ -f "$state/$name.pid" ]; then
      pid=$(cat "$state/$name.pid")
      kill "$pid" 2>/dev/null
      for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$state/$name.pid"
  done
  return 0
}

wait_port() {
  for _ in $(seq 50); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "stand-in on port $1 did not start" >&2; return 1
}

case "$1" in
  start)
    stop
    for port in 443 4455; do
      if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "port $port already in use: stop the stand-ins of another STUBS_STATE first" >&2; exit 1
      fi
    done
    config=${XDG_CONFIG_HOME:-$HOME/.config}/obs-studio/plugin_config/obs-websocket
    if [ ! -f "$config/config.json" ]; then
      mkdir -p "$config"
      printf '%s' '{"server_enabled":true,"server_port":4455,"auth_required":true,"server_password":"OBS_WEBSOCKET_PASSWORD","alerts_enabled":false,"first_load":false}' > "$config/config.json"
    fi
    cp /usr/bin/python3 "$state/bin/obs64"
    mcs -nologo -out:"$state/cydania-setup.exe" "$here/installer.cs" >/dev/null
    # Mono 6.8 never hands a URL to xdg-open (UseShellExecute), but it does look the URL up as a
    # program on PATH: each URL the program opens leads there to the xdg-open stand-in.
    grep -ho 'FileName = "https://[^"]*"' "$here/../src/"*.cs | cut -d'"' -f2 | while read -r url; do
      mkdir -p "$(dirname "$state/bin/$url")"
      ln -sf "$here/bin/xdg-open" "$state/bin/$url"
    done
    /usr/bin/python3 "$here/server.py" >> "$state/server.log" 2>&1 &
    echo $! > "$state/server.pid"
    "$state/bin/obs64" "$here/obs.py" >> "$state/obs.log" 2>&1 &
    echo $! > "$state/obs.pid"
    wait_port 443 && wait_port 4455 ;;
  stop)
    stop ;;
  *)
    echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
