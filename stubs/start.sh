#!/usr/bin/env bash
# Starts the launcher against stand-ins of the hosts it needs and that cannot be had here: the
# update server (Python's http.server), the game server (game_server.py), the game client
# (GodsWar.cs) and the voice helper's bootstrap (GalnolioVoiceBootstrap.cs). Run it on a display,
# or under xvfb-run. Everything it makes goes to out/stand-in/, anew on each run.
set -eu
here=$(cd "$(dirname "$0")/.." && pwd)
out="$here/out/stand-in"
exe="$here/src/bin/Release/net48/RalriRix.exe"
[ -f "$exe" ] || dotnet build -c Release "$here/src/RalriRix.csproj" -nologo -v q -clp:ErrorsOnly
rm -rf "$out"
mkdir -p "$out/package/GalnolioVoice/portable-helper" "$out/player"
mcs -nologo -r:System.Windows.Forms -r:System.Drawing -out:"$out/package/GodsWar.exe" "$here/stubs/GodsWar.cs"
mcs -nologo -out:"$out/package/GalnolioVoice/portable-helper/GalnolioVoiceBootstrap.exe" "$here/stubs/GalnolioVoiceBootstrap.cs"

# The client package: the two stand-ins, a placeholder at every other file that Play requires
# (PatchService.RequiredPlayFiles) and at every other voice runtime file (its bytes are its path,
# as voice-runtime-contract.json hashes them), and the runtime manifest. Then the reviewed
# composition of the whole package.
python3 - "$here" "$out" <<'EOF'
import hashlib, json, os, shutil, sys
here, out = sys.argv[1:]
package = os.path.join(out, "package")
contract = os.path.join(here, "src/Assets/voice-runtime-contract.json")
required = ["GodsWar.dat", "FB.dll", "Net.dll", "Localization/en_us/Settings/Sys/Magic.ini",
            "Localization/en_us/Settings/Sys/ItemBaseAttribute.xml", "Characters/base/male.jcs",
            "Characters/base/female.jcs", "Characters_New/base/male.jcs", "Characters_New/base/female.jcs"]
def write(relative, data):
    path = os.path.join(package, relative)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    if not os.path.exists(path):
        open(path, "wb").write(data)
for relative in required:
    write(relative, b"placeholder for " + relative.encode() + b"\n")
for entry in json.load(open(contract))["Files"]:
    write(entry["File"], entry["File"].encode())
shutil.copyfile(contract, os.path.join(package, "GalnolioVoice/VOICE-RUNTIME-MANIFEST.json"))
files = []
for folder, _, names in os.walk(package):
    for name in names:
        source = os.path.join(folder, name)
        data = open(source, "rb").read()
        files.append({"Relative": os.path.relpath(source, package), "Source": source,
                      "Sha256": hashlib.sha256(data).hexdigest(), "Size": len(data)})
json.dump({"format": 1, "staging_only": True, "ready_for_review": True, "requested_release": 2026121401,
           "requested_version": "2026.12.14.1", "files": files}, open(os.path.join(out, "composition.json"), "w"), indent=1)
EOF

# Published and signed by the program itself, with the stand-in signing key.
mono "$exe" --publish-reviewed "$out/composition.json" "$(sha256sum "$out/composition.json" | cut -d' ' -f1)" \
  "$out/publication" "$here/stubs/update-server/signing-key.pem" 2026121401 2026.12.14.1 "$out/publish.txt" || true
cat "$out/publish.txt"; echo
[ -f "$out/publication/manifest.json" ] || exit 1

# A player folder as a freshly unpacked package has it: its settings and the signed listing.
printf '[SERVER]\r\nIP=127.0.0.1\r\nPORT=5995\r\n' > "$out/player/config.ini"
cp "$out/publication/manifest.json" "$out/player/RELEASE-SIGNATURE.json"

python3 "$here/stubs/game_server.py" & game=$!
python3 -m http.server 8766 --bind 127.0.0.1 --directory "$out/publication" >"$out/update-server.log" 2>&1 & update=$!
trap 'kill $game $update 2>/dev/null' EXIT
mono "$exe" --client "$out/player"
