#!/bin/bash
# Builds everything, installs the template method folder where ReaderController reads it, and
# runs the xunit tests under Mono, one at a time. Exits non-zero when the build or a test fails.
set -e
cd "$(dirname "$0")"
dotnet build ReaderControl.slnx -nologo -v q
TEMPLATE="/usr/share/Stilla/CrystalReader/Resources/Template Method"
mkdir -p "$TEMPLATE"
cp "LibReaderControl/Template Method/"* "$TEMPLATE/"
export MONO_IOMAP=all
export USERPROFILE="${USERPROFILE:-$(mktemp -d)}"
PACKAGES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
RUNNER="$PACKAGES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
timeout 900 mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -parallel none -noappdomain | tee tests/bin/xunit.log
STATUS=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' tests/bin/xunit.log |
    awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit $STATUS
