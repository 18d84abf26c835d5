# Shell functions that the stand-ins' start.sh scripts share; sourced by them, not run by itself.

# wait_port TRIES PORT...: tries up to TRIES times, 0.2 s apart, until every PORT on 127.0.0.1 takes a
# connection; it goes on either way, the caller checks what it needs.
wait_port() {
  local tries=$1 port open; shift
  for _ in $(seq "$tries"); do
    open=yes
    for port in "$@"; do
      (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { open=; break; }
    done
    [ -n "$open" ] && break
    sleep 0.2
  done
}

# stop_pid FILE: stops the process whose id FILE holds, if FILE is there, and removes FILE.
stop_pid() {
  [ -f "$1" ] && kill "$(cat "$1")" 2>/dev/null || true
  rm -f "$1"
}
