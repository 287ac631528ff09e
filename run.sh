#!/usr/bin/env bash
# Builds with the .NET SDK and runs in a 32-bit runtime (Debian's armhf Mono under qemu-arm-static),
# installing that runtime on first use. Usage: ./run.sh test | ./run.sh example
set -euo pipefail
cd "$(dirname "$0")"
ROOT=${ARMHF_MONO:-/opt/armhf-mono}
RUNNER=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe

install_runtime() {
    if [ -x "$ROOT/usr/bin/mono-sgen" ] && command -v qemu-arm-static >/dev/null && [ -d /usr/lib/mono/4.5 ]; then
        return
    fi
    apt-get update
    apt-get install -y mono-devel qemu-user-static
    dpkg --add-architecture armhf
    apt-get update
    local debs
    debs=$(mktemp -d)
    chmod 755 "$debs"
    (cd "$debs" && apt-get download mono-runtime-sgen:armhf mono-runtime-common:armhf libc6:armhf libgcc-s1:armhf \
        zlib1g:armhf libgssapi-krb5-2:armhf libkrb5-3:armhf libk5crypto3:armhf libcom-err2:armhf \
        libkrb5support0:armhf libkeyutils1:armhf libssl3:armhf)
    mkdir -p "$ROOT"
    for deb in "$debs"/*.deb; do dpkg -x "$deb" "$ROOT"; done
    rm -rf "$debs"
}

mono32() {
    qemu-arm-static -L "$ROOT" "$ROOT/usr/bin/mono-sgen" "$@"
}

case "${1:-}" in
    test)
        install_runtime
        dotnet build tests/Program.Tests.csproj -c Release -nologo
        mono32 "$RUNNER" tests/bin/Release/net48/Program.Tests.dll -noappdomain
        ;;
    example)
        install_runtime
        dotnet build example/Example.csproj -c Release -nologo
        mono32 example/bin/Release/net48/Example.exe
        ;;
    *)
        echo "usage: $0 test|example" >&2
        exit 2
        ;;
esac
