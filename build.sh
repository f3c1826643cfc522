#!/usr/bin/env bash
# Builds every program, stand-in and test project of the repository.
#   ./build.sh        build
#   ./build.sh test   build, run every test project, and print "N passed, N failed"
set -euo pipefail
cd "$(dirname "$0")"

for stub in stubs/*/build.sh; do
    bash "$stub"
done

dotnet build LensControlService.sln

if [ "${1:-}" = "test" ]; then
    results=$(mktemp -d)
    status=0
    # one test project at a time: the service, Mono and Xvfb tests start real processes whose timing suffers under a shared load
    dotnet test LensControlService.sln --no-build -m:1 --logger "trx" --results-directory "$results" || status=$?
    python3 - "$results" <<'PYTHON'
import glob, sys, xml.etree.ElementTree as tree
passed = failed = 0
for path in glob.glob(sys.argv[1] + "/*.trx"):
    counters = tree.parse(path).getroot().find(".//{*}Counters")
    passed += int(counters.get("passed"))
    failed += int(counters.get("failed")) + int(counters.get("error")) + int(counters.get("timeout"))
print(f"{passed} passed, {failed} failed")
PYTHON
    rm -rf "$results"
    exit $status
fi
