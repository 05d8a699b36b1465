#!/usr/bin/env bash
# Runs ContactSync.exe against the stand-ins on this machine: the Microsoft Graph server, the CRM
# Web API server and the support mail relay listen on 127.0.0.1, the CRM database is a JSON file
# and signed-in accounts come from the sign-in stand-in's accounts file. It works on a copy of
# stubs/sample in a new folder, which it names at the end, so the samples stay as they are.
#
#   stubs/run-sync.sh [settings.json]      (default: stubs/sample/settings-sdk.json)
set -uo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
settings="$(realpath "${1:-$root/stubs/sample/settings-sdk.json}")"
work="$(mktemp -d /tmp/contactsync-XXXXXX)"
graph_port=18102 webapi_port=18104 relay_port=18101

dotnet build "$root/IxviVex.sln" -nologo -v q >/dev/null || { echo "Build failed"; exit 1; }

cp -r "$root/IxviVex/bin/Debug/net48" "$work/app"
cp "$root"/stubs/sample/{crm.json,graph.json,msal-accounts.json} "$work/"
cp "$settings" "$work/settings.json"
mkdir -p "$work/C:/temp"
cat > "$work/app/ContactSync.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="EmailApiUrl" value="http://127.0.0.1:$relay_port/api/sendemail" />
    <add key="GraphApiEndpoint" value="http://127.0.0.1:$graph_port/v1.0" />
  </appSettings>
</configuration>
CONFIG

export MONO_IOMAP=all MSAL_ACCOUNTS_FILE="$work/msal-accounts.json"
cd "$work"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
mono "$root/stubs/GraphServer/bin/Debug/net48/GraphServer.exe" $graph_port graph.json > graph-server.log 2>&1 & pids+=($!)
mono "$root/stubs/ActWebApiServer/bin/Debug/net48/ActWebApiServer.exe" $webapi_port . > webapi-server.log 2>&1 & pids+=($!)
mono "$root/stubs/MailRelay/bin/Debug/net48/MailRelay.exe" $relay_port outbox > mail-relay.log 2>&1 & pids+=($!)
for port in $graph_port $webapi_port $relay_port; do
    for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

mono app/ContactSync.exe "$work/settings.json"
result=$?
sleep 0.5

echo
echo "ContactSync.exe ended with exit code $result. Its files are in $work:"
echo "  app/Logs/          the sync's log"
echo "  settings.json      the settings as the sync saved them back"
echo "  crm.json           the CRM database (link records added by the sync)"
echo "  graph.json         the mailboxes"
echo "  outbox/            support e-mails ($(ls outbox 2>/dev/null | wc -l) sent)"
echo "  *-server.log       what each stand-in served"
exit $result
