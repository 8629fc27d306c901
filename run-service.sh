#!/usr/bin/env bash
# Starts the WeltaVio service on this machine, on 127.0.0.1.
#   ./run-service.sh            build, then run in the foreground (Ctrl-C stops it cleanly)
# Settings (environment):
#   WeltaVio_PORT   port to bind (else "Port" of service.config.json, else a port derived for this user)
#   WELTAVIO_HOME   folder for the configuration and all storage (default: the user's local data folder,
#                   i.e. ~/.local/share); the service uses <WELTAVIO_HOME>/WeltaVio
# The licence server is a stand-in on loopback that always refuses (stubs/LicenseServer); the LicenseRefresh
# settings point the service at it.
# The client (003) is built into webapp/ beside the service when it builds; otherwise the service starts
# without it. The bearer token for the API is in <data folder>/.service-token (the log names the path).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/.run/service"

if [ -n "${WELTAVIO_HOME:-}" ]; then
  mkdir -p "$WELTAVIO_HOME"
  export LOCALAPPDATA
  LOCALAPPDATA=$(cd "$WELTAVIO_HOME" && pwd)
fi
shared="${LOCALAPPDATA:-${XDG_DATA_HOME:-$HOME/.local/share}}/WeltaVio"

# This machine's configuration: every storage root under one folder, update polling off (no update feed here).
config="$shared/service.config.json"
if [ ! -f "$config" ]; then
  mkdir -p "$shared"
  cat > "$config" <<JSON
{
  "Storage": { "Default": "$shared" },
  "Updates": { "Enabled": false }
}
JSON
  echo "Wrote $config"
fi

dotnet build "$here/005_WeltaVioService/WeltaVio.Service.csproj" -c Release -o "$out" -nologo -v quiet -clp:ErrorsOnly

# The web client, served from webapp/ beside the service.
client_out="$here/.run/client"
if dotnet publish "$here/003_WeltaVioAppClient/WeltaVio.App.Client.csproj" -c Release -o "$client_out" -nologo -v quiet >/dev/null 2>&1 \
   && [ -f "$client_out/wwwroot/index.html" ]; then
  rm -rf "$out/webapp"
  cp -r "$client_out/wwwroot" "$out/webapp"
  echo "Client published into $out/webapp"
else
  echo "The client (003) did not publish: the service starts without webapp/"
fi

# The licence server cannot be had here: a stand-in on loopback that refuses every activation
# (stubs/LicenseServer). Its standard input is a pipe the service holds, so it stops with the service.
lic_out="$here/.run/license-server"
dotnet build "$here/stubs/LicenseServer/LicenseServer.csproj" -c Release -o "$lic_out" -nologo -v quiet -clp:ErrorsOnly
lic_url_file=$(mktemp)
exec 3> >(exec dotnet "$lic_out/LicenseServer.dll" "$lic_url_file" >/dev/null)
for _ in $(seq 300); do [ -s "$lic_url_file" ] && break; sleep 0.1; done
lic_url=$(cat "$lic_url_file"); rm -f "$lic_url_file"
[ -n "$lic_url" ] || { echo "The licence server stand-in did not start" >&2; exit 1; }
export LicenseRefresh__RedeemEndpointUrl="$lic_url/v1/license/redeem" LicenseRefresh__LicenseEndpointUrl="$lic_url/license/latest"
echo "Licence server stand-in (refuses every activation) on $lic_url"

command -v ffmpeg >/dev/null 2>&1 || echo "ffmpeg not found: video thumbnails need it (Debian: apt-get install ffmpeg)"

cd "$out"
exec dotnet "$out/WeltaVio.Service.dll" "$@"
