#!/usr/bin/env bash
# Lays the service out as its Windows install does, C:\Program Files\DaldaRex standing as
# /Program Files/DaldaRex and /C: linking to /, puts the stand-in device file in
# /var/lib/commrecovery, then runs the service's installers with Mono's installutil.
set -e
cd "$(dirname "$0")/.."
dest="/Program Files/DaldaRex"
dotnet build src/CommRecovery.csproj -c Release
mkdir -p "$dest" /var/lib/commrecovery
cp src/bin/Release/net48/* "$dest/"
cp -n stubs/HPCommDevControl/devices.txt /var/lib/commrecovery/devices.txt
[ -e /C: ] || ln -s / /C:
cd "$dest"
mono /usr/lib/mono/4.5/installutil.exe CommRecovery.exe
