#!/usr/bin/env bash
# Builds both programs and runs all their tests.
set -euo pipefail
cd "$(dirname "$0")"

# LinkChecker's tests run under Mono with a virtual display.
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mono-devel xvfb xauth
fi

# WhaleVPN: the WPF program is built; its non-UI services are tested on plain .NET, with
# LocalApplicationData (XDG_DATA_HOME) in a temporary folder.
dotnet build src/WhaleVPN
XDG_DATA_HOME="$(mktemp -d)" dotnet test tests/WhaleVPN.Tests

# LinkChecker (src/Shadowsocks): net48, run by xunit's console runner under Mono and Xvfb.
dotnet build tests/Shadowsocks.Tests
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Shadowsocks.Tests/bin/Debug/net48/Shadowsocks.Tests.dll
