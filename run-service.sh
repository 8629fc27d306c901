#!/usr/bin/env bash
# Starts the WeltaVio service on this machine, on 127.0.0.1.
#   ./run-service.sh            build, then run in the foreground (Ctrl-C stops it cleanly)
# Settings (environment):
#   WeltaVio_PORT   port to bind (else "Port" of service.config.json, else a port derived for this user)
#   WELTAVIO_HOME   folder for the configuration and all storage (default: the user's local data folder,
#                   i.e. ~/.local/share); the service uses <WELTAVIO_HOME>/WeltaVio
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
  echo "The client (003) does not build yet: the service starts without webapp/"
fi

command -v ffmpeg >/dev/null 2>&1 || echo "ffmpeg not found: video thumbnails need it (Debian: apt-get install ffmpeg)"

cd "$out"
exec dotnet "$out/WeltaVio.Service.dll" "$@"
