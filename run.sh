#!/usr/bin/env bash
# Builds, publishes, serves, starts and tests the launcher on a Debian machine (see README.md).
#   ./run.sh setup              install what is missing (mono-complete, xvfb, nginx-light)
#   ./run.sh build              build launcher.exe, the stand-in client and publisher, publish to out/published
#   ./run.sh host               build, then serve out/published/site as https://downloads.example
#   ./run.sh stop-host          stop the stand-in host
#   ./run.sh launcher [folder]  start launcher.exe from a client folder (default out/published/client)
#   ./run.sh test               setup, build, publish a test site, serve it and run every test
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
config=Release
launcher=src/bin/$config/net48/launcher.exe
client=stubs/jalvalor/bin/$config/net48/jalvalor.exe
key=stubs/dev-update-private-key.xml

setup() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
  command -v nginx >/dev/null || missing+=(nginx-light)
  command -v openssl >/dev/null || missing+=(openssl)
  command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

build() {
  dotnet build -c $config -nologo -v q src/launcher.csproj
  dotnet build -c $config -nologo -v q stubs/jalvalor/jalvalor.csproj
  dotnet build -c $config -nologo -v q stubs/publisher/publisher.csproj
}

publish() {
  mono stubs/publisher/bin/$config/net48/publisher.exe "$launcher" "$client" "$key" "$1"
}

gui() {
  if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1024x768x24" "$@"; fi
}

case "${1:-}" in
  setup) setup ;;
  build) build; publish out/published ;;
  host) build; publish out/published; stubs/host/host.sh start out/published/site ;;
  stop-host) stubs/host/host.sh stop ;;
  launcher)
    folder=$(cd "${2:-out/published/client}" && pwd)
    cd "$folder" && gui mono "$folder/launcher.exe" ;;
  test)
    setup; build
    dotnet build -c $config -nologo -v q tests/Launcher.Tests/Launcher.Tests.csproj
    publish out/test
    stubs/host/host.sh start out/test/site
    trap 'stubs/host/host.sh stop' EXIT
    home=$(mktemp -d)
    set +e
    HOME=$home JALVALOR_TEST_ROOT=$root/out/test gui mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
      tests/Launcher.Tests/bin/$config/net48/Launcher.Tests.dll -parallel none -noshadow | tee out/test.log
    status=${PIPESTATUS[0]}
    set -e
    rm -rf "$home"
    grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' out/test.log | tail -1 |
      awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2-$4-$6-$8, $4+$6, $8 }'
    exit "$status" ;;
  *) sed -n '2,9p' "$0"; exit 2 ;;
esac
