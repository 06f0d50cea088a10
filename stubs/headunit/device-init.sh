#!/bin/sh
# Creates a fresh factory head unit stand-in (the folder adbd.py chroots into):
#   device-init.sh <deviceRoot> [--serial S] [--model M] [--fingerprint F] [--no-flash]
#     [--data-free BYTES] [--original-<id> FILE] [--prop key=value]
# The tree under device/ (stand-in commands, factory originals, USB flash drive) is copied in,
# then props, settings, package state, partitions and the first boot are made.
# --original-<id> FILE puts FILE at that manifest entry's target instead of the factory original
# (an APK placeholder without a target is preinstalled as a user app).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
manifest="$here/../../TalleTor/payload/manifest.json"
root=${1:?usage: device-init.sh <deviceRoot> [options]}; shift
serial=TU0000000001 model=CQ1301 flash=1 free= originals= props=
fingerprint=HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys
nl='
'
while [ $# -gt 0 ]; do
  case "$1" in
    --serial) serial=$2; shift;; --model) model=$2; shift;; --fingerprint) fingerprint=$2; shift;;
    --no-flash) flash=0;; --data-free) free=$2; shift;;
    --prop) props="$props$nl$2"; shift;;
    --original-*) [ -f "$2" ] || { echo "device-init: no file $2" >&2; exit 1; }
      originals="$originals$nl${1#--original-} $(cd "$(dirname "$2")" && pwd)/$(basename "$2")"; shift;;
    *) echo "device-init: unknown option $1" >&2; exit 1;;
  esac; shift
done
if [ -e "$root" ] && [ -n "$(ls -A "$root")" ]; then echo "device-init: $root is not empty" >&2; exit 1; fi
mkdir -p "$root"; root=$(cd "$root" && pwd)
cp -a "$here/device/." "$root/"
# app_process (infra) runs the helper jar on this machine's JVM.
[ ! -f "$here/app_process" ] || { cp "$here/app_process" "$root/system/bin/app_process"; chmod 755 "$root/system/bin/app_process"; }
mkdir -p "$root/data/local/tmp" "$root/data/app" "$root/data/stub/settings" "$root/proc" "$root/dev/block" "$root/mnt/udisk"
chmod 771 "$root/data/local/tmp"
S="$root/data/stub"
{ echo "ro.serialno=$serial"; echo "ro.product.model=$model"; echo "ro.product.name=full_j6headunit"
  echo "ro.product.device=j6headunit"; echo "ro.build.fingerprint=$fingerprint"; echo "ro.build.version.sdk=23"
  echo "ro.build.version.release=6.0.1"; echo "ro.product.cpu.abi=armeabi-v7a"; echo "persist.sys.locale=en-US"
  echo "persist.sys.timezone=Asia/Almaty"; echo "persist.sys.usb.config=mtp"
  printf '%s\n' "$props" | grep '=' || true; } > "$S/props"
printf 'auto_time=0\nauto_time_zone=0\ndevice_provisioned=1\n' > "$S/settings/global"
printf 'screen_brightness=180\n' > "$S/settings/system"
printf 'install_non_market_apps=1\n' > "$S/settings/secure"
: > "$S/hidden"; : > "$S/disabled"; : > "$S/am.log"
echo com.android.launcher3/.Launcher > "$S/home"
echo "$flash" > "$S/flash"
[ "$flash" = 1 ] || rm -rf "$root/mnt/udisk/"*
printf '%s\n' "I/stub: factory device $serial $model" > "$S/logcat.txt"
for b in 10 11; do mkdir -p "$root/sys/class/block/mmcblk0p$b"; echo "179:$b" > "$root/sys/class/block/mmcblk0p$b/dev"; done
[ ! -f "$here/partitions.sh" ] || sh "$here/partitions.sh" "$root"
printf '%s\n' "$originals" | while read -r id file; do
  [ -n "$id" ] || continue
  line=$(grep "\"id\": \"$id\"" "$manifest") || { echo "device-init: unknown id $id" >&2; exit 1; }
  target=$(printf '%s\n' "$line" | sed -n 's/.*"target": "\([^"]*\)".*/\1/p')
  if [ -z "$target" ]; then
    pkg=$(sed -n 's/^package=//p' "$file"); [ -n "$pkg" ] || { echo "device-init: $id has no target" >&2; exit 1; }
    target=/data/app/$pkg-1/base.apk
  fi
  mkdir -p "$root$(dirname "$target")"; cp "$file" "$root$target"
done
STUB_ROOT=$root sh "$root/system/bin/stub-boot"
if [ -n "$free" ]; then
  # A nearly full /data: a tmpfs (in the rig's mount namespace) holding what /data holds plus
  # BYTES; rig-device stop unmounts it.
  mv "$root/data" "$root/data.factory"; mkdir "$root/data"
  mount -t tmpfs -o "mode=$(stat -c %a "$root/data.factory")" tmpfs "$root/data"
  cp -a "$root/data.factory/." "$root/data/"; rm -rf "$root/data.factory"
  mount -o "remount,size=$(( $(df -B1 --output=used "$root/data" | tail -n 1) + free ))" "$root/data"
fi
echo "device-init: $root ($serial, $model)"
