#!/usr/bin/env bash
# Lays the service out as its Windows install does, C:\Program Files\DaldaRex standing as
# /Program Files/DaldaRex and /C: linking to /, puts the stand-in device file in
# /var/lib/commrecovery, signs the stand-in collector into HPAH under a throwaway certificate
# made there, then runs the service's installers with Mono's installutil.
set -e
cd "$(dirname "$0")/.."
dest="/Program Files/DaldaRex"
dotnet build src/CommRecovery.csproj -c Release
dotnet build stubs/ActiveHealthAppAnalytics -c Release
mkdir -p "$dest/HPAH" /var/lib/commrecovery
cp src/bin/Release/net48/* "$dest/"
cp -n stubs/HPCommDevControl/devices.txt /var/lib/commrecovery/devices.txt
[ -e /C: ] || ln -s / /C:
# Mono's launcher enters the working folder C:\Program Files\DaldaRex\HPAH\ as "HPAH\".
[ -e "$dest/HPAH\\" ] || ln -s HPAH "$dest/HPAH\\"
cert=/var/lib/commrecovery/collector
[ -e $cert.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Collector signer" \
  -addext extendedKeyUsage=codeSigning -keyout $cert.key -out $cert.crt
rm -f "$dest/HPAH/ActiveHealthAppAnalytics.exe"
osslsigncode sign -certs $cert.crt -key $cert.key \
  -in stubs/ActiveHealthAppAnalytics/bin/Release/net48/ActiveHealthAppAnalytics.exe -out "$dest/HPAH/ActiveHealthAppAnalytics.exe"
cd "$dest"
mono /usr/lib/mono/4.5/installutil.exe CommRecovery.exe
