#!/usr/bin/env bash
# Stand-in for the network a tunnel client lives in: the project's own two network namespaces, so
# that no packet-queue rule, route or address ever touches this machine's own namespace.
#   client: lo; wan0 10.9.9.2/24 with the default route, one end of a veth pair whose other end
#           stays here without an address, so traffic that is not diverted is swallowed; tc0
#           10.7.7.2/24 to the server; resolv.conf naming 10.9.9.53; mangle OUTPUT rules: packets
#           to 10.9.9.99 (the probe address nobody answers) accepted, every other packet without
#           the WinDivert stand-in's mark to NFQUEUE 0.
#   server: ts0 10.7.7.1/24 with the stub tunnel server on port 8880; all of 10.1.2.0/24 local
#           with the target service on ports 80 and 8080; app.corp.example is 10.1.2.50.
# Usage: netns.sh build | up | down | run client|server COMMAND... | test [dotnet test options]
#        | example [example options]
set -euo pipefail

ROOT=$(cd "$(dirname "$0")/.." && pwd)
STUBS=$ROOT/stubs
RUN=$STUBS/run
CLIENT=tunnel-client
SERVER=tunnel-server
export TUNNEL_URL=http://10.7.7.1:8880/
export TUNNEL_TOKEN=stub-token
export TUNNEL_SERVER_LOG=$RUN/tunnel-server.log
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

build() {
    dotnet build "$ROOT/BelvoVik.Tac.ClientServices.Tunnel.Client.slnx" -c Release -v q -nologo
    mkdir -p "$STUBS/bin"
    gcc -Wall -O2 -shared -fPIC -o "$STUBS/bin/WinDivert.dll.so" "$STUBS/WinDivert/windivert.c" -lnetfilter_queue -lpthread
    gcc -Wall -O2 -shared -fPIC -o "$STUBS/bin/Ws2_32.dll.so" "$STUBS/Ws2_32/ws2_32.c"
}

down() {
    for pid in "$RUN"/*.pid; do
        [ -e "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
    ip netns del $CLIENT 2>/dev/null || true
    ip netns del $SERVER 2>/dev/null || true
    rm -rf /etc/netns/$CLIENT /etc/netns/$SERVER
}

up() {
    down
    mkdir -p "$RUN" /etc/netns/$CLIENT /etc/netns/$SERVER
    printf 'nameserver 10.9.9.53\n' > /etc/netns/$CLIENT/resolv.conf
    printf '127.0.0.1 localhost\n' > /etc/netns/$CLIENT/hosts
    printf '127.0.0.1 localhost\n10.1.2.50 app.corp.example\n' > /etc/netns/$SERVER/hosts
    ip netns add $CLIENT
    ip netns add $SERVER
    local c="ip -n $CLIENT" s="ip -n $SERVER"
    $c link set lo up
    $c link add wan0 type veth peer name wan1
    $c addr add 10.9.9.2/24 dev wan0
    $c link set wan0 up
    $c link set wan1 up
    $c route add default via 10.9.9.1 dev wan0
    $c link add tc0 type veth peer name ts0 netns $SERVER
    $c addr add 10.7.7.2/24 dev tc0
    $c link set tc0 up
    $s link set lo up
    $s addr add 10.7.7.1/24 dev ts0
    $s link set ts0 up
    $s route add local 10.1.2.0/24 dev lo
    ip netns exec $CLIENT iptables-legacy -t mangle -A OUTPUT -d 10.9.9.99 -j ACCEPT
    ip netns exec $CLIENT iptables-legacy -t mangle -A OUTPUT -m mark ! --mark 0x1/0x1 -j NFQUEUE --queue-num 0 --queue-bypass
    local server="$ROOT/stubs/TunnelServer/bin/Release/net10.0/TunnelServer.dll"
    ip netns exec $SERVER dotnet "$server" --port 8880 --token $TUNNEL_TOKEN --idle-seconds 30 > "$TUNNEL_SERVER_LOG" 2>&1 &
    echo $! > "$RUN/tunnel-server.pid"
    ip netns exec $SERVER dotnet "$server" --targets 80,8080 > "$RUN/targets.log" 2>&1 &
    echo $! > "$RUN/targets.pid"
    for _ in $(seq 50); do
        grep -q listening "$TUNNEL_SERVER_LOG" 2>/dev/null && return 0
        sleep 0.2
    done
    echo "netns.sh: the stub tunnel server did not start" >&2
    cat "$TUNNEL_SERVER_LOG" >&2
    return 1
}

run() {
    local ns=$1
    shift
    case $ns in client) ns=$CLIENT ;; server) ns=$SERVER ;; esac
    ip netns exec "$ns" env LD_LIBRARY_PATH="$STUBS/bin" PATH="$STUBS/route:$PATH" "$@"
}

case "${1:-}" in
    build) build ;;
    up) up ;;
    down) down ;;
    run) shift; run "$@" ;;
    test)
        shift
        build
        trap down EXIT
        up
        run client dotnet test "$ROOT/tests/BelvoVik.Tac.ClientServices.Tunnel.Client.Tests" -c Release --no-build \
            --blame-hang --blame-hang-timeout 5m --blame-hang-dump-type none "$@"
        ;;
    example)
        shift
        build
        trap down EXIT
        up
        run client dotnet "$ROOT/examples/TunnelClientExample/bin/Release/net10.0/TunnelClientExample.dll" "$@"
        ;;
    *) sed -n 's/^# \{0,1\}//; 2,14p' "$0" >&2; exit 2 ;;
esac
