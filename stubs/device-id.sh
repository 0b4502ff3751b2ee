#!/usr/bin/env bash
# Stand-in for the device id that Windows keeps as MachineGuid under
# HKLM\SOFTWARE\Microsoft\Cryptography, which Licensing.Device() reads. Mono emulates that hive
# under /etc/mono/registry; this writes a new GUID there when none is there yet.
set -eu
dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if [ -f "$dir/values.xml" ] && grep -q 'name="MachineGuid"' "$dir/values.xml"; then exit 0; fi
mkdir -p "$dir"
printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$(cat /proc/sys/kernel/random/uuid)" > "$dir/values.xml"
echo "MachineGuid written to $dir/values.xml"
