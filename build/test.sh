#!/usr/bin/env bash
# Builds the whole solution and runs every test project. Installs first what the machine lacks:
# Debian's lp_solve library, socat (a serial-port pair for the GPS receiver stand-in) and the WPF runtime for Linux (build/WpfRuntime),
# again when the installed one is from an older rewrite (its marker file differs).
# Its last line is "N passed, N failed"; it exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")/.."

if [ "$(uname)" = Linux ]; then
    if [ ! -f /usr/lib/lp_solve/liblpsolve55.so ] || ! command -v socat >/dev/null; then
        (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq lp-solve liblpsolve55-dev socat) >/dev/null 2>&1 \
            || { echo "could not install lp_solve and socat"; echo "0 passed, 1 failed"; exit 1; }
    fi
    version=$(dotnet --list-runtimes | awk '/^Microsoft.NETCore.App /{print $2}' | sort -V | tail -n 1)
    root=$(dirname "$(readlink -f "$(command -v dotnet)")")
    if [ "$(cat "$root/shared/Microsoft.WindowsDesktop.App/$version/welverix-rewrite" 2>/dev/null)" != 2 ]; then
        packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
        dotnet run --project build/WpfRuntime -p:WpfRuntimeVersion="$version" -- \
            "$packages/microsoft.windowsdesktop.app.runtime.win-x64/$version" "$root" "$version" \
            || { echo "0 passed, 1 failed"; exit 1; }
    fi
fi

if ! dotnet build WelveRix.sln -nologo -v quiet; then
    echo "build failed"
    echo "0 passed, 1 failed"
    exit 1
fi

log=$(mktemp)
dotnet test WelveRix.sln --no-build -nologo 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
rm -f "$log"
[ "$status" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]
