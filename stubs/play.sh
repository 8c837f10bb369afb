#!/usr/bin/env bash
# Example start: builds if needed, starts the catalogue stand-in in the background, then runs the
# example host beside it (its arguments pass through, e.g. --script stubs/example.txt) and stops
# the catalogue on exit.
set -euo pipefail
cd "$(dirname "$0")/.."
data="${TMPDIR:-/tmp}/quavador-host"
args=("$@")
for ((i = 0; i < ${#args[@]} - 1; i++)); do [[ "${args[i]}" == --data ]] && data="${args[i+1]}"; done
mkdir -p "$data"
data="$(cd "$data" && pwd)"
out=stubs/Host/bin/Debug/net10.0
if [[ ! -f $out/Host.dll || ! -f stubs/Catalogue/bin/Debug/net10.0/Catalogue.dll ||
      -n "$(find TeldeTec.Mod QuavaDor.SDK TeldeTec stubs -newer $out/Host.dll \( -name '*.cs' -o -name '*.csproj' -o -name '*.json' \) -not -path '*/obj/*' -not -path '*/bin/*' -print -quit)" ]]; then
  echo "building the host and the catalogue..." >&2
  for project in stubs/Host/Host.csproj stubs/Catalogue/Catalogue.csproj; do
    dotnet build -nologo -v q "$project" >"$data/build.log" 2>&1 || { grep -E " error " "$data/build.log" >&2 || cat "$data/build.log" >&2; exit 1; }
  done
  touch "$out/Host.dll"
fi

pem="$data/catalogue-cert.pem"
log="$data/catalogue.log"
: >"$log"
dotnet stubs/Catalogue/bin/Debug/net10.0/Catalogue.dll --port "${CATALOGUE_PORT:-5443}" --cert-pem "$pem" >"$log" 2>&1 &
catalogue=$!
trap 'kill $catalogue 2>/dev/null || true; wait $catalogue 2>/dev/null || true' EXIT
url=
for _ in $(seq 300); do
  url="$(sed -n 's|.*catalogue listening on \(https://[^ ]*\).*|\1|p' "$log" | head -n 1)"
  [[ -n $url ]] && break
  kill -0 $catalogue 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.1
done
[[ -n $url ]] || { echo "the catalogue did not start; see $log" >&2; exit 1; }
echo "catalogue at $url" >&2

QUAVADOR_SERVICE_URL="$url" SSL_CERT_FILE="$pem" dotnet $out/Host.dll --data "$data" "$@"
