#!/usr/bin/env bash
# Starts and stops GarroRo's stand-ins for the outside servers (stubs/StandInHost), run as root.
#
#   bash stubs/standins.sh up     network namespace "garroro" with a veth pair (this machine
#                                 203.0.113.1/30, the namespace 203.0.113.2/30), a self-signed
#                                 certificate for IP 203.0.113.2 added to the system trust, the
#                                 stand-in host built and started in the namespace on
#                                 https://203.0.113.2 (and http://203.0.113.2 for the tunnel
#                                 probe's page); the Xray core and privileged service stand-ins
#                                 (stubs/XrayStandIn, stubs/ServiceStandIn) built into the state
#                                 folder; prints the settings the app needs
#   bash stubs/standins.sh down   stops the host and a service stand-in the app started, and undoes
#                                 all of the above
#
# Both are idempotent. 203.0.113.0/24 is a documentation range (only the /30 of the pair is routed
# here, since this machine reaches its package registries elsewhere in it), so nothing outside this machine
# is ever called. State (certificate, build, log, pid) lives in $GARRORO_STANDIN_STATE
# (default /tmp/garroro-standins). This script never turns on the host's test-only endpoints:
# only a caller that has GARRORO_STANDIN_TEST_HOOKS=1 in its own environment gets them.
set -euo pipefail

NS=garroro
HOST_IF=garroro-h
NS_IF=garroro-n
HOST_ADDR=203.0.113.1
NS_ADDR=203.0.113.2
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
STATE=${GARRORO_STANDIN_STATE:-/tmp/garroro-standins}
CERT=$STATE/standin.crt
KEY=$STATE/standin.key
TRUSTED=/usr/local/share/ca-certificates/garroro-standin.crt
PID_FILE=$STATE/host.pid
HOOKS_FILE=$STATE/host.hooks
LOG=$STATE/host.log
HOOKS=${GARRORO_STANDIN_TEST_HOOKS:-0}

running() { [[ -f $PID_FILE ]] && kill -0 "$(cat "$PID_FILE")" 2>/dev/null; }

has_ns() { ip netns list | awk '{print $1}' | grep -qx "$NS"; }

stop_host() {
    if running; then
        local pid; pid=$(cat "$PID_FILE")
        kill "$pid"
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && kill -KILL "$pid"
    fi
    rm -f "$PID_FILE" "$HOOKS_FILE"
}

up() {
    mkdir -p "$STATE"

    # Network: the namespace, and a veth pair with one end in it.
    has_ns || ip netns add "$NS"
    ip -n "$NS" link set lo up
    ip link show "$HOST_IF" >/dev/null 2>&1 || ip link add "$HOST_IF" type veth peer name "$NS_IF" netns "$NS"
    ip addr replace "$HOST_ADDR/30" dev "$HOST_IF"
    ip -n "$NS" addr replace "$NS_ADDR/30" dev "$NS_IF"
    ip link set "$HOST_IF" up
    ip -n "$NS" link set "$NS_IF" up

    # Certificate for the namespace address, made once and trusted system-wide (.NET on Linux
    # reads the OpenSSL store).
    if [[ ! -f $CERT || ! -f $KEY ]] || ! openssl x509 -in "$CERT" -noout -checkend 86400 >/dev/null; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$KEY" -out "$CERT" \
            -subj "/CN=GarroRo stand-in $NS_ADDR" \
            -addext "subjectAltName=IP:$NS_ADDR" \
            -addext "extendedKeyUsage=serverAuth" 2>/dev/null
        chmod 600 "$KEY"
    fi
    if ! cmp -s "$CERT" "$TRUSTED"; then
        cp "$CERT" "$TRUSTED"
        update-ca-certificates >/dev/null 2>&1
    fi

    # The host: rebuilt (incrementally) on every up; restarted when it is not running or was
    # started with the other test-hooks setting.
    dotnet build "$ROOT/stubs/StandInHost/StandInHost.csproj" -c Release -o "$STATE/host" --nologo -v q >"$STATE/build.log" 2>&1 \
        || { cat "$STATE/build.log" >&2; exit 1; }
    # The core stand-in runs where the app looks for GARRORO_CORE_PATH; the app's own build puts the
    # service stand-in in its service/ folder, and this copy is for running it by hand.
    for standin in XrayStandIn ServiceStandIn; do
        dotnet build "$ROOT/stubs/$standin/$standin.csproj" -c Release -o "$STATE/$standin" --nologo -v q >"$STATE/build.log" 2>&1 \
            || { cat "$STATE/build.log" >&2; exit 1; }
    done
    if running && [[ $(cat "$HOOKS_FILE" 2>/dev/null) != "$HOOKS" ]]; then
        stop_host
    fi
    if ! running; then
        # The release feed offers the version after the app's, as its project states it, signed
        # with the test key that stubs/update-test-trust.json trusts.
        GARRORO_STANDIN_TEST_HOOKS=$HOOKS setsid ip netns exec "$NS" dotnet "$STATE/host/StandInHost.dll" \
            --contentRoot "$STATE/host" --urls "https://$NS_ADDR:443;http://$NS_ADDR:80" \
            --Releases:BaseUrl="https://$NS_ADDR/p" --Releases:KeyFile="$ROOT/stubs/update-test-key.pem" \
            --Releases:AppVersion="$(dotnet msbuild "$ROOT/003_GarroRo/src/GarroRo.csproj" -getProperty:Version -nologo)" \
            --Kestrel:Certificates:Default:Path="$CERT" \
            --Kestrel:Certificates:Default:KeyPath="$KEY" \
            </dev/null >>"$LOG" 2>&1 &
        echo $! >"$PID_FILE"
        echo "$HOOKS" >"$HOOKS_FILE"
    fi

    # Wait until it answers over trusted https (any HTTP status will do).
    for _ in $(seq 60); do
        code=$(curl -s -o /dev/null -w '%{http_code}' "https://$NS_ADDR/api/cabinet/auth/me" || true)
        [[ $code != 000 ]] && break
        running || { echo "stand-in host exited; see $LOG" >&2; tail -n 20 "$LOG" >&2; exit 1; }
        sleep 0.5
    done
    [[ $code != 000 ]] || { echo "stand-in host does not answer; see $LOG" >&2; exit 1; }

    echo "BEDOLAGA_API_BASE_URL=https://$NS_ADDR/api/"
    echo "GARRORO_CORE_PATH=$STATE/XrayStandIn/XrayStandIn"
    echo "GARRORO_PROBE_URL=http://$NS_ADDR/generate_204"
}

down() {
    stop_host
    # The service stand-in writes its pid where it keeps its state; it stops its TUN core itself.
    local service_pid=${TMPDIR:-/tmp}/GarroRo.Service/service.pid
    if [[ -f $service_pid ]] && grep -qsaE 'GarroRo\.Service|ServiceStandIn' "/proc/$(cat "$service_pid")/cmdline"; then
        kill "$(cat "$service_pid")"
    fi
    if has_ns; then ip netns del "$NS"; fi
    if ip link show "$HOST_IF" >/dev/null 2>&1; then ip link del "$HOST_IF"; fi
    if [[ -f $TRUSTED ]]; then
        rm -f "$TRUSTED"
        # --fresh also drops the links left to the removed file; the other certificates are relinked.
        update-ca-certificates --fresh >/dev/null 2>&1
    fi
    rm -rf "$STATE"
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    *) echo "usage: bash stubs/standins.sh up|down" >&2; exit 2 ;;
esac
