#!/usr/bin/env bash
# Starts GarroRo against the stand-ins, as root: brings the stand-ins up (stubs/standins.sh),
# builds the app with the stand-in release feed's trust, and runs it with the settings that
# point every outside address at the stand-in host, under Xvfb unless a display is set.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

command -v xvfb-run >/dev/null || { apt-get update -qq && apt-get install -y -qq xvfb >/dev/null; }
# standins.sh prints NAME=value lines for the app: BEDOLAGA_API_BASE_URL, GARRORO_CORE_PATH,
# GARRORO_PROBE_URL.
while IFS= read -r setting; do export "$setting"; done < <(bash "$ROOT/stubs/standins.sh" up | grep -E '^[A-Z_]+=')

dotnet build "$ROOT/003_GarroRo/src/GarroRo.csproj" -p:UpdateTrustFile="$ROOT/stubs/update-test-trust.json" --nologo -v q
app=$ROOT/003_GarroRo/src/bin/Debug/net10.0/GarroRo
if [[ -n ${DISPLAY:-} ]]; then exec "$app"; fi
exec xvfb-run -a -s "-screen 0 1400x900x24" "$app"
