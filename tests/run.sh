#!/usr/bin/env bash
# Buduje całość i uruchamia testy w prywatnej przestrzeni sieciowej (tylko lo, jako root):
# broadcast na 255.255.255.255 nie wychodzi poza ten komputer.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Licensing.Tests/Licensing.Tests.csproj
dotnet build examples/LicensingClientExample/LicensingClientExample.csproj
unshare -n sh -c 'ip link set lo up && ip route add 255.255.255.255/32 dev lo &&
    dotnet test --no-build tests/Licensing.Tests/Licensing.Tests.csproj'
