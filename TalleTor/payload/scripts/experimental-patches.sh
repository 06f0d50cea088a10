# Experimental firmware patches "recovery" and "bootmonitor" for the CQ1301 head unit, driven by
# ExperimentalPatch.cs:  sh $stage/scripts/experimental-patches.sh <action> $stage <kind> [<index sha256>]
#   prepare  checks the firmware profile, backs up the rootfs, rootfsb and reserved partitions and
#            the patch and original bytes into $stage/experimental, announces every file
#   apply    writes the patch at the plan's offsets (the partitions must still hold the originals)
#   verify   checks that the partitions hold the patch and are mounted read-only
#   restore  writes the original bytes back from a pushed backup checked against its index
#   cleanup  removes $stage/experimental
# PLACEHOLDER: the real patch bytes and offsets are firmware data this project does not have.
# prepare writes fixed byte patterns of the exact sizes the installer demands at placeholder
# offsets (see plan_and_patches) and records them in plan.txt; apply, verify and restore follow
# the backup's own plan.txt.
set -uf
umask 077
action=${1:-} stage=${2:-} kind=${3:-} ack=${4:-}
e=$stage/experimental
MiB=1048576
started=0
NAMES="kind.txt identity.txt backup/identity.txt backup/hashes.txt backup/rootfs.before.img
backup/rootfsb.before.img backup/reserved.before.img rootfs.patch.bin rootfs.original.bin
rootfsb.patch.bin rootfsb.original.bin reserved.patch.bin plan.txt"

fail() {
  echo "Экспериментальный патч $kind ($action): $*" >&2
  if [ "$action" != prepare ]; then rm -f "$e/.range" "$e/.orig"
  elif [ $started = 0 ]; then echo "WELT_EXPERIMENTAL_PRECHECK result=failed action=prepare backup_started=0 changes_started=0"
  else rm -rf "$e"; fi
  exit 1
}
num() { case ${1:-x} in *[!0-9]*) return 1;; esac; [ ${#1} -le 9 ]; }
size() { s=$(wc -c < "$1") && echo $((s)); }
bs_for() { for b in $MiB 4096 512 1; do [ $(($1 % b)) = 0 ] && [ $(($2 % b)) = 0 ] && break; done; echo $b; }
# read_range <source> <offset> <length> <output>
read_range() {
  b=$(bs_for $2 $3)
  dd if="$1" of="$4" bs=$b skip=$(($2 / b)) count=$(($3 / b)) 2>/dev/null && [ "$(size "$4")" = $3 ]
}
# write_range <file> <device> <offset> <length>
write_range() {
  b=$(bs_for $3 $4)
  dd if="$1" of="$2" bs=$b seek=$(($3 / b)) count=$(($4 / b)) conv=notrunc 2>/dev/null
}
# fill <pattern> <size> <file>: the pattern repeated to exactly <size> bytes
fill() {
  printf '%s' "$1" > "$3.x" || return 1
  while [ $(size "$3.x") -lt $2 ]; do cat "$3.x" "$3.x" > "$3.y" && mv "$3.y" "$3.x" || return 1; done
  read_range "$3.x" 0 $2 "$3" && rm -f "$3.x"
}

# The reserved partition's block (mmcblk0p7) is a placeholder too.
block() { case $1 in rootfs) echo mmcblk0p10;; rootfsb) echo mmcblk0p11;; reserved) echo mmcblk0p7;; esac; }
psize() { case $1 in reserved) echo $((14 * MiB));; *) echo $((64 * MiB));; esac; }
# One line per partition: name, block, major:minor, bytes; fails unless all three are as expected.
parts() {
  for p in rootfs rootfsb reserved; do
    b=$(block $p); d=$(cat /sys/class/block/$b/dev 2>/dev/null); s=$(cat /sys/class/block/$b/size 2>/dev/null)
    { [ -b /dev/block/$b ] || [ -f /dev/block/$b ]; } && [ "$d" = "179:${b#mmcblk0p}" ] && num "$s" &&
      [ $((s * 512)) = $(psize $p) ] || return 1
    echo "$p $b $d $((s * 512))"
  done
}
device_id() { printf 'serial=%s\nmodel=%s\nfingerprint=%s\n' "$(getprop ro.serialno)" "$(getprop ro.product.model)" "$(getprop ro.build.fingerprint)"; }
supported() {
  f=HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z
  case $(getprop ro.product.model) in CQ1301|CQ1301-AA) ;; *) return 1;; esac
  case $(getprop ro.build.fingerprint) in "$f/29:user/dev-keys"|"$f/66:user/dev-keys") ;; *) return 1;; esac
}
ro_opts() { case ,$1, in *,rw,*) return 1;; *,ro,*) return 0;; esac; return 1; }
# Every mount of the three partitions (by major:minor or source) must be ro with an ro superblock.
require_ro() {
  [ -r /proc/self/mountinfo ] || return 1
  for p in rootfs rootfsb reserved; do
    b=$(block $p)
    while read -r _ _ dev _ _ opts rest; do
      set -- ${rest#*- }
      [ "$dev" = "179:${b#mmcblk0p}" ] || [ "${2:-}" = /dev/block/$b ] || [ "${2:-}" = /dev/$b ] ||
        [ "${2:-}" = /dev/block/by-name/$p ] || continue
      ro_opts "$opts" && ro_opts "${3:-}" || return 1
    done < /proc/self/mountinfo
  done
}

# each <command...>: runs <command...> <partition> <offset> <length> for every plan entry
each() {
  while read -r p off len <&3; do
    case $p in '#'*|kind=*) continue;; esac
    "$@" $p $off $len || return 1
  done 3< "$e/plan.txt"
}
plan_ok() {
  case $1 in rootfs|rootfsb|reserved) ;; *) return 1;; esac
  num "$2" && num "$3" && [ $3 -gt 0 ] && [ $(($2 + $3)) -le $(psize $1) ] && [ "$(size "$e/$1.patch.bin")" = $3 ]
}
# src <patch|original> <partition> <offset> <length>: prints the file holding those bytes
src() {
  if [ $1 = patch ]; then echo "$e/$2.patch.bin"
  elif [ $2 != reserved ]; then echo "$e/$2.original.bin"
  else read_range "$e/backup/reserved.before.img" $3 $4 "$e/.orig" && echo "$e/.orig"; fi
}
holds() {
  f=$(src "$@") && w=$(sha "$f") && read_range /dev/block/$(block $2) $3 $4 "$e/.range" && [ "$(sha "$e/.range")" = "$w" ]
}
either() { holds original "$@" || holds patch "$@"; }
put() { holds "$@" || { f=$(src "$@") && write_range "$f" /dev/block/$(block $2) $3 $4; }; }
differs() { o=$(sha "$(src original "$@")") && w=$(sha "$(src patch "$@")") && [ "$o" != "$w" ]; }
# The bytes a patch replaces in rootfs and rootfsb; reserved's come from its image (see src).
original_bin() { [ $1 = reserved ] || read_range "$e/backup/$1.before.img" $2 $3 "$e/$1.original.bin"; }
entry() { echo "$1 $2 $3" >> "$e/plan.txt" && fill "$4" $3 "$e/$1.patch.bin"; }
plan_and_patches() {
  printf '%s\n' "# TALLETOR PLACEHOLDER plan: offsets and patch bytes stand in for the real firmware data" "kind=$kind" > "$e/plan.txt" || return 1
  if [ $kind = recovery ]; then
    entry rootfs $MiB 4 RCV1 && entry rootfsb $MiB 4 RCV1 && entry reserved 0 $((14 * MiB)) TALLETOR-RCV-RSV
  else
    entry rootfs $((2 * MiB)) 2296 BMON && entry rootfsb $((2 * MiB)) 2296 BMON && entry reserved 4096 1 B
  fi
}
# The index lines (hash|size|name) of the 13 backup files, in the order of NAMES.
index() {
  for n in $NAMES; do h=$(sha "$e/$n") && s=$(size "$e/$n") || return 1; echo "$h|$s|experimental/$n"; done
}
case $action in prepare|apply|verify|restore|cleanup) ;; *) fail "неизвестное действие";; esac
case $kind in recovery|bootmonitor) ;; *) fail "неизвестный патч";; esac
case $stage in /data/local/tmp/talletor-*) ;; *) fail "неверный каталог сессии";; esac
case ${stage#/data/local/tmp/talletor-} in ''|*[!A-Za-z0-9-]*) fail "неверный каталог сессии";; esac
[ -d "$stage" ] && [ ! -L "$stage" ] || fail "каталог сессии не найден"
# payload-rules.sh gives sha <file> (SHA-256 through the helper jar named by $jar).
jar=$stage/TalleTorHelper.jar
[ -f "$stage/scripts/payload-rules.sh" ] || fail "не найден scripts/payload-rules.sh"
. "$stage/scripts/payload-rules.sh"
if [ $action != prepare ]; then
  case ${ack:-x} in *[!0-9a-f]*) fail "неверный хеш индекса копии";; esac
  [ ${#ack} = 64 ] || fail "неверный хеш индекса копии"
fi
if [ $action = cleanup ]; then
  rm -rf "$e"; [ ! -e "$e" ] || fail "не удалось удалить $e"
  echo "WELT_EXPERIMENTAL_OK action=cleanup patch=$kind"; exit 0
fi
[ "$(id -u)" = 0 ] || fail "нужны права root"
supported || fail "прошивка ГУ не из проверенных: CQ1301 или CQ1301-AA, сборки 29 и 66"
ids=$(parts) || fail "разделы rootfs, rootfsb и reserved не найдены или их размер не совпадает"
require_ro || fail "разделы rootfs, rootfsb и reserved должны быть смонтированы только для чтения"

if [ $action = prepare ]; then
  [ ! -e "$e" ] && [ ! -L "$e" ] || fail "на ГУ уже есть $e предыдущего запуска"
  # More than 9 digits is plenty (and beyond what mksh's 32-bit arithmetic compares).
  free=$(CLASSPATH="$jar" app_process / TalleTorHelper space "$stage")
  case ${free:-x} in *[!0-9]*) free=0;; esac
  [ ${#free} -gt 9 ] || [ $free -ge $((190 * MiB)) ] || fail "на /data нужно не менее 190 МиБ свободного места"
  started=1
  mkdir -p "$e/backup" && echo $kind > "$e/kind.txt" && device_id > "$e/identity.txt" &&
    echo "$ids" > "$e/backup/identity.txt" || fail "не удалось создать $e"
  : > "$e/backup/hashes.txt"
  for p in rootfs rootfsb reserved; do
    i=$e/backup/$p.before.img
    read_range /dev/block/$(block $p) 0 $(psize $p) "$i" && h=$(sha "$i") &&
      echo "$h  backup/$p.before.img" >> "$e/backup/hashes.txt" || fail "не удалось сохранить раздел $p"
  done
  plan_and_patches || fail "не удалось подготовить данные патча"
  each original_bin || fail "не удалось сохранить исходные байты разделов"
  each differs || fail "патч уже применён: разделы содержат байты патча"
  index > "$e/backup-index.txt" || fail "не удалось записать индекс копии"
  rm -f "$e/.orig"
  while IFS='|' read -r h s n; do echo "WELT_EXPERIMENTAL_FILE $n $s $h"; done < "$e/backup-index.txt"
  h=$(sha "$e/backup-index.txt") || fail "не удалось вычислить хеш индекса"
  echo "WELT_EXPERIMENTAL_FILE experimental/backup-index.txt $(size "$e/backup-index.txt") $h"
  echo "WELT_EXPERIMENTAL_READY $h"
  echo "WELT_EXPERIMENTAL_OK action=prepare patch=$kind"
  exit 0
fi

# apply, verify and restore work only on a complete backup matching its index and this head unit.
[ "$(sha "$e/backup-index.txt")" = "$ack" ] && [ "$(index)" = "$(cat "$e/backup-index.txt")" ] ||
  fail "резервная копия не совпадает со своим индексом"
[ "$(cat "$e/kind.txt")" = $kind ] && [ "$(grep -c "^kind=$kind\$" "$e/plan.txt")" = 1 ] && each plan_ok ||
  fail "резервная копия относится к другому патчу"
[ "$(device_id)" = "$(cat "$e/identity.txt")" ] && [ "$ids" = "$(cat "$e/backup/identity.txt")" ] ||
  fail "резервная копия сделана на другой ГУ или разделы изменились"
case $action in
  apply)
    each holds original || fail "разделы изменились после резервного копирования, запись не начиналась"
    each put patch; sync
    each holds patch || fail "патч записан не полностью: верните исходное состояние из копии";;
  verify)
    each holds patch || fail "разделы не содержат патч";;
  restore)
    each either || fail "разделы не содержат ни патч, ни исходные байты копии, запись не начиналась"
    each put original; sync
    each holds original || fail "исходные байты записаны не полностью";;
esac
rm -f "$e/.range" "$e/.orig"
echo "WELT_EXPERIMENTAL_OK action=$action patch=$kind"
