#!/usr/bin/env bash
# Builds everything and runs every test. Installs Azurite (npm) when missing, starts moto's S3 server
# (moto_server, on the machine's Python) and Azurite's blob service on free 127.0.0.1 ports, hands
# their endpoints to the tests through S3FB_TEST_S3_ENDPOINT / S3FB_TEST_AZURE_CONNECTION, and stops
# them when the tests end.
set -euo pipefail
cd "$(dirname "$0")/.."
TOOLS="${S3FB_TOOLS:-$HOME/.cache/s3fb-tools}"
if [ ! -x "$TOOLS/node_modules/.bin/azurite-blob" ]; then
  npm install --prefix "$TOOLS" --no-audit --no-fund --loglevel=error azurite@3.37.0
fi
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }
WORK="$(mktemp -d)"
S3_PORT="$(free_port)"; AZ_PORT="$(free_port)"
moto_server -H 127.0.0.1 -p "$S3_PORT" >"$WORK/moto.log" 2>&1 & MOTO=$!
"$TOOLS/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$AZ_PORT" --location "$WORK/azurite" \
  --skipApiVersionCheck --loose --silent >"$WORK/azurite.log" 2>&1 & AZ=$!
trap 'kill $MOTO $AZ 2>/dev/null; wait 2>/dev/null; rm -rf "$WORK" || true' EXIT
for _ in $(seq 1 60); do
  if curl -s -o /dev/null "http://127.0.0.1:$S3_PORT/" && curl -s -o /dev/null "http://127.0.0.1:$AZ_PORT/"; then break; fi
  sleep 0.5
done
export S3FB_TEST_S3_ENDPOINT="http://127.0.0.1:$S3_PORT"
export S3FB_TEST_AZURE_CONNECTION="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:$AZ_PORT/devstoreaccount1;"
export S3FB_DATA_DIR="$WORK/data"
dotnet build S3FastBrowser.slnx -v q -nologo
dotnet test S3FastBrowser.slnx --no-build -nologo --logger "console;verbosity=normal"
