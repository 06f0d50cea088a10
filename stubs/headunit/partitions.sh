#!/bin/sh
# Stand-in for the head unit's eMMC partitions used by the experimental patches: plain files of
# the real sizes with deterministic non-zero content, by-name links and their sysfs entries.
#   partitions.sh <deviceRoot>     (called by device-init.sh)
# rootfs = mmcblk0p10 (64 MiB, 179:10), rootfsb = mmcblk0p11 (64 MiB, 179:11),
# reserved = mmcblk0p7 (14 MiB, 179:7; the block number is a placeholder).
set -eu
root=${1:?usage: partitions.sh <deviceRoot>}
mkdir -p "$root/dev/block/by-name"
for spec in rootfs:10:64 rootfsb:11:64 reserved:7:14; do
  name=${spec%%:*} minor=${spec#*:}; mib=${minor#*:} minor=${minor%%:*}
  block=mmcblk0p$minor
  yes "TALLETOR STAND-IN $name $block" 2>/dev/null | head -c $((mib * 1048576)) > "$root/dev/block/$block"
  ln -sfn "../$block" "$root/dev/block/by-name/$name"
  mkdir -p "$root/sys/class/block/$block"
  echo "179:$minor" > "$root/sys/class/block/$block/dev"
  echo $((mib * 2048)) > "$root/sys/class/block/$block/size"
done
