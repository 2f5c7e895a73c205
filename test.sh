#!/usr/bin/env bash
# Builds the launcher and runs its built-in test modes under Mono in Xvfb with openbox.
# Prints "N passed, M failed" last (checks passed, modes failed) and exits non-zero on a failure.
set -u
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out/test"
exe="$here/src/bin/Release/net48/RalriRix.exe"
if [ "${1:-}" != --inner ]; then
  dotnet build -c Release "$here/src/RalriRix.csproj" -nologo -v q -clp:ErrorsOnly || exit 1
  rm -rf "$out" && mkdir -p "$out"
  exec xvfb-run -a -s "-screen 0 1280x1024x24" bash "$0" --inner
fi
openbox >/dev/null 2>&1 & wm=$!
sleep 1
failed=0 passed=0
for mode in self-test startup-test patch-test recovery-test play-integrity-test; do
  timeout 600 mono "$exe" --$mode "$out/$mode.json" >"$out/$mode.log" 2>&1
  code=$?
  count=$(python3 -c 'import json,sys; r={k.lower():v for k,v in json.load(open(sys.argv[1])).items()}; print(next(v for k in ("count","checks","passed") for v in [r.get(k)] if type(v) is int))' "$out/$mode.json" 2>/dev/null || echo 0)
  passed=$((passed + count))
  if [ $code -eq 0 ]; then echo "PASS --$mode ($count checks)"
  else failed=$((failed + 1)); echo "FAIL --$mode (exit $code, $count checks passed)"
    python3 -c 'import json,sys; r={k.lower():v for k,v in json.load(open(sys.argv[1])).items()}; print(r.get("error"))' "$out/$mode.json" 2>/dev/null | head -20 || tail -20 "$out/$mode.log"
  fi
done

# The command-line jobs that the built-in modes do not reach, through the program itself.
cli="$out/cli"; mkdir -p "$cli/source" "$cli/player"
run() { mono "$exe" "$@" >>"$cli/cli.log" 2>&1; }
ok() { if eval "$2"; then passed=$((passed + 1)); else echo "FAIL $1"; bad=1; fi; }
job() { if [ $bad -eq 0 ]; then echo "PASS $1"; else failed=$((failed + 1)); fi; bad=0; }
bad=0
run --init-key "$cli/key.pem" "$cli/key.pub" "$cli/init.txt"
ok "--init-key writes both key files" '[ "$(cat "$cli/init.txt")" = "Signing key created." ] && grep -q "BEGIN PRIVATE KEY" "$cli/key.pem" && grep -q "BEGIN PUBLIC KEY" "$cli/key.pub"'
cp "$cli/key.pem" "$cli/key.before"
run --init-key "$cli/key.pem" "$cli/other.pub" "$cli/again.txt"
ok "--init-key refuses to replace a key" '[ $? -ne 0 ] && grep -q "Signing key already exists" "$cli/again.txt" && cmp -s "$cli/key.pem" "$cli/key.before" && [ ! -e "$cli/other.pub" ]'
job --init-key
printf 'game' >"$cli/source/GodsWar.exe"; printf 'data' >"$cli/source/GodsWar.dat"; cp "$cli/source/GodsWar.dat" "$cli/player/"
python3 - "$cli" <<'PY'
import hashlib, json, os, sys
source = os.path.join(sys.argv[1], "source")
files = [{"Relative": n, "Source": os.path.join(source, n), "Sha256": hashlib.sha256(open(os.path.join(source, n), "rb").read()).hexdigest(),
          "Size": os.path.getsize(os.path.join(source, n))} for n in ("GodsWar.exe", "GodsWar.dat")]
json.dump({"format": 1, "staging_only": True, "ready_for_review": True, "requested_release": 2026121401,
           "requested_version": "cli-test", "files": files}, open(os.path.join(sys.argv[1], "composition.json"), "w"))
PY
run --publish-reviewed "$cli/composition.json" "$(sha256sum "$cli/composition.json" | cut -d' ' -f1)" "$cli/publication" \
  "$here/stubs/update-server/signing-key.pem" 2026121401 cli-test "$cli/publish.txt"
ok "--publish-reviewed signs the release" '[ "$(cat "$cli/publish.txt")" = "Reviewed release published and signed successfully." ]'
python3 -m http.server 8766 --bind 127.0.0.1 --directory "$cli/publication" >/dev/null 2>&1 & server=$!
for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/8766) 2>/dev/null && break; sleep 0.1; done
run --patch-check "$cli/player" "$cli/check.json"
kill $server
ok "--patch-check plans the published release for the player folder" 'python3 -c "import json,sys; r=json.load(open(sys.argv[1])); sys.exit((r[\"Release\"], r[\"Version\"], r[\"Files\"], r[\"Changes\"]) != (2026121401, \"cli-test\", 2, 1))" "$cli/check.json"'
job "--publish-reviewed, --patch-check"
run --client "$cli/player" --render "$cli/window.png"
ok "--render writes an image" 'python3 -c "import sys; sys.exit(open(sys.argv[1], \"rb\").read(8) != b\"\\x89PNG\\r\\n\\x1a\\n\")" "$cli/window.png"'
job --render
kill $wm 2>/dev/null
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
