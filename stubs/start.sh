#!/usr/bin/env bash
# Starts the launcher against the stand-ins on this machine: builds, lays out a package folder
# (the launcher, Data/hpatchz.exe, a Public base install of the first release, an Iso folder),
# makes public and PTR release data from the stand-in game, starts a stand-in update server for
# each on 127.0.0.1, writes Data/launcher.json pointing at them and starts the launcher on the
# current DISPLAY. The servers stop when the launcher exits. PTR sign-in: tester / letmein.
# Usage: bash stubs/start.sh [package folder]   (default: a new folder under /tmp)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
package=${1:-$(mktemp -d)/package}
data=$(mktemp -d)
for project in src/ReFragmentedLauncher.csproj stubs/server/UpdateServer.csproj stubs/hpatchz/hpatchz.csproj stubs/game/Game.csproj; do
  dotnet build -nologo -v q "$root/$project" > "$data/build.log" || { cat "$data/build.log"; exit 1; }
done
game=$root/stubs/game/bin/Debug/net48/Game.exe
mkdir -p "$package/Data" "$package/Iso"
cp -r "$root/src/bin/Debug/net48/." "$package/"
cp "$root/stubs/hpatchz/bin/Debug/net48/hpatchz.exe" "$package/Data/hpatchz.exe"
cp "$game" "$package/Data/Re-Fragment.exe"

# release FOLDER [BYTES]: the stand-in game as a release's client, with BYTES appended.
release() { mkdir -p "$1"; cp "$game" "$1/.hack Re-fragment.exe"; printf '%s' "${2:-}" >> "$1/.hack Re-fragment.exe"; }
release "$data/public/v0.1.423a"
release "$data/public/v0.1.424a" "release v0.1.424a"
release "$data/ptr/public" "release v0.1.424a"
release "$data/ptr/v0.2.0-ptr" "release v0.2.0-ptr"
cat > "$data/public/server.json" <<'EOF'
{"channel": "public", "endpoint": "localhost:24801", "public_endpoint": "localhost:24801",
 "notes": "# Public v0.1.424a\nInstalled from the stand-in update server.\n- A later release of the stand-in game", "username": "", "password": "",
 "releases": ["v0.1.423a", "v0.1.424a"]}
EOF
cat > "$data/ptr/server.json" <<'EOF'
{"channel": "ptr", "endpoint": "ptr.localhost:24801", "public_endpoint": "localhost:24801",
 "notes": "# PTR v0.2.0-ptr\nSeeded from the Public install.\n* A test release of the stand-in game", "username": "tester", "password": "letmein",
 "releases": ["v0.2.0-ptr"], "bootstrap": {"folder": "public", "target": "v0.2.0-ptr"}}
EOF

servers=()
trap 'kill "${servers[@]}" 2>/dev/null || true' EXIT
for channel in public ptr; do
  mono "$root/stubs/server/bin/Debug/net48/UpdateServer.exe" "$data/$channel" 0 > "$data/$channel.out" &
  servers+=($!)
done
for channel in public ptr; do
  for _ in $(seq 100); do [ "$(wc -l < "$data/$channel.out")" -ge 2 ] && break; sleep 0.1; done
done
line() { sed -n "$2p" "$data/$1.out"; }
cat > "$package/Data/launcher.json" <<EOF
{"public_url": "$(line public 1)", "public_certificate_sha256": "$(line public 2)",
 "ptr_url": "$(line ptr 1)", "ptr_certificate_sha256": "$(line ptr 2)",
 "patch_tool_sha256": "$(sha256sum "$package/Data/hpatchz.exe" | cut -d' ' -f1)"}
EOF
echo "Package: $package"
echo "Public server: $(line public 1)  PTR server: $(line ptr 1)"
mono "$package/ReFragmentedLauncher.exe" --client "$package/Data/Re-Fragment.exe"
