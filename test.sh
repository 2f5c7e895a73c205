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
kill $wm 2>/dev/null
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
