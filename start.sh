#!/usr/bin/env bash
# Starts the launcher against the realm stand-in (stubs/realm) with a copy of the game client stand-in
# (stubs/client), under Xvfb when no display is set. The realm publishes a patch folder prepared here:
# the client's Data and main.exe and 120 more files. settings.json gets the client, the realm's Origin
# and its signing key as UpdateKey.
set -euo pipefail
cd "$(dirname "$0")"
work="${MIVABEX_WORK:-$PWD/.work}"
dotnet build MivaBex.slnx -nologo -v q
rm -rf "$work/client" "$work/patch" "$work/realm.json"
mkdir -p "$work/patch/Data/Patch"
cp -a stubs/client "$work/client"
cp -a stubs/client/Data stubs/client/main.exe "$work/patch/"
for i in $(seq -w 1 120); do echo "MivaBex patch file $i" > "$work/patch/Data/Patch/file-$i.txt"; done
export XDG_DATA_HOME="$work/data"
settings="$XDG_DATA_HOME/MivaBex/PlayerLauncher"
mkdir -p "$settings"
mono stubs/realm/bin/Debug/net48/Realm.exe --accounts stubs/realm/accounts.json --patch "$work/patch" --models stubs/realm/roster-models --info "$work/realm.json" &
realm=$!
trap 'kill $realm 2>/dev/null' EXIT
while [ ! -s "$work/realm.json" ]; do sleep 0.2; done
printf '{"Client":"%s",%s\n' "$work/client" "$(cut -c2- "$work/realm.json")" > "$settings/settings.json"
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/MivaBexLauncher.exe
else xvfb-run -a -s "-screen 0 1600x1200x24" mono src/bin/Debug/net48/MivaBexLauncher.exe; fi
