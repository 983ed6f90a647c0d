#!/bin/sh
# Stand-in J2534 device: builds libstubj2534.so (if missing or older than stub_j2534.c) and registers it
# in Mono's emulated registry as HKLM\SOFTWARE\PassThruSupport.04.04\<name> (Name, Vendor, FunctionLibrary,
# ISO9141, ISO14230), so the program's Interface list shows it.
# Mono keeps HKLM under $MONO_REGISTRY_PATH/LocalMachine (default /etc/mono/registry/LocalMachine);
# each key is a lower-cased folder holding values.xml.
# Usage: register.sh [name]   (default name: "Stub J2534 K-Line")
set -e
dir=$(cd "$(dirname "$0")" && pwd)
lib="$dir/libstubj2534.so"
if [ ! -f "$lib" ] || [ "$dir/stub_j2534.c" -nt "$lib" ]; then
    gcc -shared -fPIC -O2 -o "$lib" "$dir/stub_j2534.c"
fi
name=${1:-Stub J2534 K-Line}
root=${MONO_REGISTRY_PATH:-/etc/mono/registry}
keydir="$root/LocalMachine/software/passthrusupport.04.04/$(printf '%s' "$name" | tr 'A-Z' 'a-z')"
mkdir -p "$keydir"
esc() { printf '%s' "$1" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g; s/"/\&quot;/g'; }
cat > "$keydir/values.xml" <<XML
<values>
<value name="Name"
type="string">$(esc "$name")</value>
<value name="Vendor"
type="string">Stand-in (stubs/j2534)</value>
<value name="FunctionLibrary"
type="string">$(esc "$lib")</value>
<value name="ISO9141"
type="int">1</value>
<value name="ISO14230"
type="int">1</value>
</values>
XML
echo "Registered J2534 stand-in '$name' -> $lib ($keydir/values.xml)"
