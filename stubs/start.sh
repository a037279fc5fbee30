#!/usr/bin/env bash
# Stand-in for a machine with System Update and its Scheduler installed, in the plainest form:
# lays out in a scratch working folder the registry (under its own MONO_REGISTRY_PATH), the install
# folder with default\default.reg and the reloadsched.exe stand-in, then runs ApplyPatchSU.exe
# there and shows SetSchedulerSU.txt. Build first (dotnet build).
# Usage: stubs/start.sh [DIR] [layout]    (with "layout" it stops before the run)
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
w=${1:-$(mktemp -d)}
mkdir -p "$w" && cd "$w" && w=$(pwd)
export MONO_REGISTRY_PATH="$w/registry" MONO_IOMAP=all
key() {
    mkdir -p "registry/LocalMachine/software/evritra/$1"
    printf '<values>\n%s\n</values>\n' "$2" > "registry/LocalMachine/software/evritra/$1/values.xml"
}
key "system update" "<value name=\"InstallationDir\" type=\"string\">$w/System Update/</value>"
key "system update/preferences/usersettings/scheduler" '<value name="RunOn" type="string">1</value>
<value name="RunAt" type="string">11:00</value>'
key "scheduler/tasks/system update" '<value name="Mode" type="int">2</value>
<value name="DayOfMonth" type="int">1</value>
<value name="Hour" type="int">11</value>
<value name="Minute" type="int">0</value>'
mkdir -p "System Update/default" "Common Files/Evritra/Scheduler"
printf '%s\r\n' 'Windows Registry Editor Version 5.00' '' \
    '[HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler]' \
    '"Frequency"="MONTHLY"' '"RunOn"="1"' '  "RunAt"="11:00"' '"NotifyInterval"="36000"' > "System Update/default/default.reg"
cp "$root/stubs/reloadsched/bin/Debug/net48/reloadsched.exe" "Common Files/Evritra/Scheduler/"
[ "$2" = layout ] && exit 0
mono "$root/src/bin/Debug/net48/ApplyPatchSU.exe"
echo "--- $w/SetSchedulerSU.txt"
cat SetSchedulerSU.txt
