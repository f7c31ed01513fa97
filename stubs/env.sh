# STAND-INS for Windows: sourced by start.sh and test.sh. Builds the stand-ins in stubs/ when they are
# missing or older than their source (the kernel32 library, the WMI assembly), makes the stand-in disk
# images, and points Mono at all of them.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/bin"
if [ ! "$stubs/bin/libkernel32-standin.so" -nt "$stubs/kernel32/kernel32.c" ]; then
  gcc -shared -fPIC -O2 -o "$stubs/bin/libkernel32-standin.so" "$stubs/kernel32/kernel32.c"
fi
if [ ! "$stubs/bin/System.Management.dll" -nt "$stubs/System.Management/ManagementStandIn.cs" ]; then
  log=$(dotnet build "$stubs/System.Management" -c Release -o "$stubs/bin" -nologo -v q 2>&1) || { echo "$log" >&2; return 1; }
fi
[ -f "$stubs/devices/PhysicalDrive0.img" ] || truncate -s 64M "$stubs/devices/PhysicalDrive0.img"
[ -f "$stubs/devices/PhysicalDrive1.img" ] || truncate -s 32M "$stubs/devices/PhysicalDrive1.img"
export LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$stubs/bin${MONO_PATH:+:$MONO_PATH}"
export DISKSPEEDTEST_DEVICES="${DISKSPEEDTEST_DEVICES:-$stubs/devices}"
export FONTCONFIG_FILE="$stubs/fonts.conf"
