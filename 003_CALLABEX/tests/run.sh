#!/usr/bin/env bash
# The test command: installs what the tests need (Debian packages), builds every part, starts the
# servers of tests/servers/*.sh on loopback, runs the NUnit tests under Mono as an unprivileged user
# (TestAdminRole expects a non-administrator), stops the servers and prints "N passed, N failed".
# Options: --no-install, --servers "a b" (only these; "" for none), --where "<NUnit filter>".
set -u
cd "$(dirname "$0")/../.."
ROOT=$PWD
INSTALL=1; SERVERS=all; WHERE=""
while [ $# -gt 0 ]; do
	case "$1" in
		--no-install) INSTALL=0 ;;
		--servers) SERVERS="$2"; shift ;;
		--where) WHERE="$2"; shift ;;
	esac
	shift
done
PACKAGES="mono-complete python3"
for f in 003_CALLABEX/tests/servers/*.sh; do [ -e "$f" ] && . "$f"; done
if [ $INSTALL = 1 ]; then
	apt-get update -qq >/dev/null
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $PACKAGES >/dev/null || exit 1
fi
dotnet build CALLABEX.sln -nologo -clp:ErrorsOnly || exit 1

export CALLABEX_SCRATCH=$(mktemp -d /tmp/callabex.XXXXXX)
chmod 755 "$CALLABEX_SCRATCH"
export LANG=C.UTF-8 LC_ALL=C.UTF-8 MONO_IOMAP=all
if [ "$SERVERS" = all ]; then SERVERS=$(for f in 003_CALLABEX/tests/servers/*.sh; do [ -e "$f" ] && basename "$f" .sh; done); fi
STARTED=""
cleanup() { for s in $STARTED; do stop_$s >/dev/null 2>&1; done; rm -rf "$CALLABEX_SCRATCH"; }
trap cleanup EXIT
for s in $SERVERS; do
	STARTED="$STARTED $s"
	start_$s || { echo "Error: server $s did not start"; exit 1; }
done

# The builds are copied where the unprivileged test user can read and write them.
export CALLABEX_BIN=$CALLABEX_SCRATCH/bin
mkdir -p "$CALLABEX_BIN" "$CALLABEX_SCRATCH/home"
for d in 00?_CALLABEX; do [ -d $d/bin/Debug ] && cp -r $d/bin/Debug "$CALLABEX_BIN/$d"; done
cp -r 003_CALLABEX/tests/bin/Debug "$CALLABEX_BIN/tests"
cp -r "$(dirname "$(find ~/.nuget/packages/nunit.consolerunner -name nunit3-console.exe | head -1)")" "$CALLABEX_SCRATCH/runner"
id -u callabextest >/dev/null 2>&1 || useradd -r -M -d "$CALLABEX_SCRATCH/home" -s /usr/sbin/nologin callabextest
chown -R callabextest "$CALLABEX_BIN" "$CALLABEX_SCRATCH/home"
cd "$CALLABEX_BIN/tests"
runuser -u callabextest -- env HOME="$CALLABEX_SCRATCH/home" TMPDIR="$CALLABEX_SCRATCH/home" \
	mono "$CALLABEX_SCRATCH/runner/nunit3-console.exe" Adapters.Tests.dll --noheader --labels=Before \
	--result="$CALLABEX_SCRATCH/home/result.xml" ${WHERE:+--where "$WHERE"}
python3 - "$CALLABEX_SCRATCH/home/result.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
r = ET.parse(sys.argv[1]).getroot()
print(f"{r.get('passed')} passed, {int(r.get('failed')) + int(r.get('inconclusive', 0))} failed, {r.get('skipped')} skipped")
sys.exit(0 if r.get('failed') == '0' and int(r.get('total')) > 0 else 1)
PY
