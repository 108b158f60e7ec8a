#!/usr/bin/env bash
# Starts the launcher here against the stand-ins of stubs/: builds, publishes a demo release
# (version $1, 1.0.0 by default) with the library's example from a client folder holding the
# stand-in main.exe, a few data files and the built launcher, starts the stand-in server, lays the
# launcher's build output into the game folder .demo/game and runs it with Mono. The server stops
# when the launcher closes. Run it again with another version to be offered UPDATE.
set -euo pipefail
cd "$(dirname "$0")"
version=${1:-1.0.0}
demo=$PWD/.demo
export MONO_IOMAP=all

dotnet build MuGuard.slnx -v q -nologo
launcher=MuGuardLauncher/bin/Debug/net48

mkdir -p "$demo/client/Data" "$demo/release" "$demo/game"
cp stubs/GameClient/bin/Debug/net48/main.exe "$launcher/MuGuardLauncher.exe" "$demo/client/"
[ -f "$demo/client/Data/World1.bmd" ] || head -c 300000 /dev/urandom > "$demo/client/Data/World1.bmd"
echo "Realm of Embers $version" > "$demo/client/Data/Version.txt"
dotnet examples/MuGuardExample/bin/Debug/net10.0/MuGuardExample.dll publish "$demo/client" "$version" \
    stubs/dev-release-key.pem "$demo/release" --launcher MuGuardLauncher.exe --ignore '*.log' --check 'Data/**'

dotnet stubs/ReleaseServer/bin/Debug/net10.0/ReleaseServer.dll --Release="$demo/release" > "$demo/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do curl -sf -o /dev/null http://127.0.0.1:5280/Launcher && break; sleep 0.2; done

cp -r "$launcher/." "$demo/game/"
cd "$demo/game"
if [ -n "${DISPLAY:-}" ]; then mono MuGuardLauncher.exe; else xvfb-run -a mono MuGuardLauncher.exe; fi
