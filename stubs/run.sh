#!/usr/bin/env bash
# Stand-in run (local tries only): builds, publishes the sample client to a CDN folder, starts the
# stand-ins on 127.0.0.1 (API + CDN on $MIRORO_HTTP_PORT, game server on $MIRORO_GAME_PORT, as two
# processes so the game server can be stopped alone), writes launcher.config.json beside the
# launcher pointing at them, then starts the launcher (under Xvfb when there is no display).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=${MIRORO_RUN_DIR:-$root/.run}
http_port=${MIRORO_HTTP_PORT:-8080}
game_port=${MIRORO_GAME_PORT:-5555}
bin=bin/Debug/net10.0
launcher_dir="$root/004_MiroroLauncher/$bin"

dotnet build "$root/Miroro.sln" -v q -nologo
mkdir -p "$work"
[ -f "$work/accounts.json" ] || cp "$root/stubs/accounts.json" "$work/accounts.json"
if [ ! -f "$work/cdn/manifest.win.json" ]; then
  dotnet "$root/003_MiroroUpdate/Publisher/$bin/Miroro.Publisher.dll" build --app "$root/stubs/sample-client" \
    --out "$work/cdn" --version 1 --key "$root/stubs/keys/test-manifest.private.key"
fi
[ -d "$work/cdn/pack-hd" ] || cp -r "$root/stubs/pack-hd" "$work/cdn/pack-hd"

stubs="$root/stubs/Miroro.Stubs/$bin/Miroro.Stubs.dll"
dotnet "$stubs" --cdn "$work/cdn" --accounts "$work/accounts.json" --port "$http_port" --auth-port "$game_port" &
http_pid=$!
dotnet "$stubs" --game-port "$game_port" &
game_pid=$!
echo "$game_pid" > "$work/game-server.pid"
trap 'kill $http_pid $game_pid 2>/dev/null || true' EXIT

cat > "$launcher_dir/launcher.config.json" <<JSON
{
  "Paths": { "InstallRoot": "$work/install" },
  "Network": {
    "ApiBaseUrl": "http://127.0.0.1:$http_port",
    "AuthLoginUrl": "http://127.0.0.1:$http_port/launcher/login",
    "AuthServerHost": "127.0.0.1",
    "AuthServerPort": $game_port
  },
  "Cdn": {
    "ClientUpdateBaseUrl": "http://127.0.0.1:$http_port/",
    "HdPackUrl": "http://127.0.0.1:$http_port/pack-hd/",
    "ManifestPublicKey": "$(tr -d '\n' < "$root/stubs/keys/test-manifest.public.key")"
  }
}
JSON

# The sample client's Dofus.exe starts the game client stand-in of this repository.
export MIRORO_REPO="$root"
cd "$launcher_dir"
if [ -n "${DISPLAY:-}" ]; then
  dotnet "Miroro Launcher.dll"
else
  command -v xvfb-run >/dev/null || { apt-get update -qq && apt-get install -y -qq xvfb xauth >/dev/null; }
  xvfb-run -a -s "-screen 0 1280x800x24" dotnet "Miroro Launcher.dll"
fi
