# TalleTor: component rules shared by audit-status.sh, run-step.sh, launcher-resume.sh and every
# restore.sh (the backup step copies this file into restore.sh). Sourced with $jar naming the
# helper jar. POSIX sh: runs under mksh/toolbox on the head unit and /bin/sh on the stand-in.
# The table between the markers is written by pack.py from manifest.json; fields:
# id|file|sha256|package|versionCode|target|originalHashes(,)|signatureMismatch|activity|blockedReason|warning
# BEGIN MANIFEST
WELT_MANIFEST='launcher|Launcher.apk|195eb815175964b9f7f1e5cd419fc87e0751a1fab41be329d3f152a012e1d91b|com.welt.launcher|20400||||com.welt.launcher/.HomeActivity||
systemui|SystemUI.apk|70eb1bd623f204ff8400beaba843255802ae89bf2325d586b597f26f2705f95e|com.android.systemui|24|/system/priv-app/SystemUI/SystemUI.apk|f11dbc1908eb46e1b4697f11d99c59f11139532e1492a5c346e83eed36bf05c1|1|||
vehicle|VehicleCenter.apk|06db1f5b5704e3dd0cbad12063ce17281d41e0f9041d85ee7ac6617fa65bb02c|com.headunit.vehiclecenter|112|/system/app/VehicleCenter/VehicleCenter.apk|4951e4a5166b6fa8d102da14ef222e1cc61a42e91827aa5f186eb962d8237bed|1|||
settings|Settings.apk|a42efd65d9dc78ba8d51efb6df4a1c769e6f8183db99e249a9b8c11b771b5851|com.android.settings|25|/system/priv-app/Settings/Settings.apk|36bad3ba3e478b29cafcafdf0c37b14dd038d1a3a97caa66642de417f31cc2e0|1|||
dvr|DVR.apk|7a568467ef34b022302b7041b0fc58a7ade266fe31f4ec3c8818486be98c5d9d|com.headunit.dvr|26|/system/app/DVR/DVR.apk|f0390f7f0dcef83c53c6255259d2b2eea683197a577c089615bbac165c7ab7cb||||
carservice|libcarservice.so|7950127fb929624a05b8f7f7ba13bffc15fd5b57a93253818cedaf08996e6c94|||/system/lib/libcarservice.so|b8e702ed8e9a45d2f100ee981e4ca2a80aff6f9d3fcfe8b3a4749b322f5cd7db||||
assistant|Assistant.apk|083124597953c54933301dd36b661550b192ff03d39298781569d693b3f63499|com.welt.assistant|310||||||
radio|Music.apk|62569b0839b4e7d3654f3a70e6498037bd7bfc12e51e8e2d7b781261ba098634|com.headunit.music|35|/system/app/Music/Music.apk|25bf148810efc4b089612d74db8aba71d14f973267d088f5d9ffc94178fe1c66||||
open-headunit|OpenHeadUnit.apk|885832281bb560e680d20f4d36b6356a3b90edf25f37a535dac9955dc3274827|org.headunit.open|1402||||||Open HeadUnit — приложение стороннего разработчика; поддержка телефонов зависит от его версии.
mic-gain|libbt-vendor.so|031c927bf56812ce5f6207995faf95f4b8305fb69c3fc4268398982ee7b894da|||/system/lib/libbt-vendor.so|d80ae66b66239984e29705f4a1adf99d1a3fcf08fc13499459101d73b1217453||||
mic-gain-wbs|libbt-vendor-wbs.so|fd7b722c87485e8106865374ce79ecf7e8bc208b97940df65eff70ecd5471537|||/system/lib/libbt-vendor.so|d80ae66b66239984e29705f4a1adf99d1a3fcf08fc13499459101d73b1217453||||
whitelist-recovery|app_whitelist.xml|9e6246229f1cc5c9444995e269b528a7ba677e5515a760081e28a2647eb9c929|||/data/system/app_whitelist.xml|79465eaea700a8105a064cc194bc62c2ffedced69c457227a37ce328ead51b85||||
ntp-probe|welt-ntp-probe|fe7b7f32bb8d77fedb5604174ddf7cb9211e9661fa955e842452d00176313452|||/system/xbin/welt-ntp-probe|||||
ntp-script|init.welt-ntp.sh|cd2d66814da0dc4b45db315c6bb12410c5024018d1be3f18e122e14520a62199|||/system/etc/init.welt-ntp.sh|||||
adb-init-board|init.j6headunitboard.rc|c4101691e1d963017f6e1193690cae90232ec6e0317e4cf9f14f30578dcbe43b|||/init.j6headunitboard.rc|c8cdadfaf0a52541b4caa1192ef01dd03d8ee2e5da4c366e87bbd2eea00187de||||
adb-init-rule|init.welt-adb.rc|eeb7c94a2c70624f9d8f5dd3967b89daa279c9bb1c046b4edf8bc84db4b14422|||/init.welt-adb.rc|||||'
# END MANIFEST
WELT_HIDE_APPS='com.headunit.ebook com.headunit.weather com.headunit.appstore'
WELT_HIDE_ACTIVATION='com.wm.activation'
WELT_MYAPPS=/mnt/udisk/myapps
WELT_ZONES=/system/usr/share/zoneinfo/tzdata
WELT_NTP_SERVER=ru.pool.ntp.org
WELT_LOCALE=ru-RU
# Profiles (model|fingerprint) that take the wideband microphone library (mic-gain-wbs).
WELT_WBS_PROFILES='CQ1301|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys
CQ1301|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys
CQ1301-AA|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys'
WELT_IDS='whitelist adb-autostart launcher systemui vehicle settings dvr carservice time locale timezone assistant radio open-headunit mic-gain hide-apps hide-activation my-apps'
WELT_REBOOT_IDS='launcher systemui vehicle settings adb-autostart carservice mic-gain locale'

say() { printf '%s\n' "$*"; }
# Android 6 has no awk (or tar, cmp); the head unit's busybox provides them.
for c in awk tar cmp; do
  command -v "$c" >/dev/null 2>&1 || [ ! -x /yf/bin/busybox ] || eval "$c() { /yf/bin/busybox $c \"\$@\"; }"
done
# mf <id> <field number>: one field of the manifest table.
mf() { printf '%s\n' "$WELT_MANIFEST" | awk -F'|' -v i="$1" -v f="$2" '$1 == i {print $f; exit}'; }
known_id() { case " $WELT_IDS " in *" $1 "*) return 0;; esac; return 1; }
needs_reboot() { case " $WELT_REBOOT_IDS " in *" $1 "*) return 0;; esac; return 1; }
# sha <file>: lowercase SHA-256 through the helper jar; fails for a missing file.
sha() {
  [ -f "$1" ] || return 1
  set -- "$(CLASSPATH="$jar" app_process / TalleTorHelper hash "$1" 2>/dev/null)"
  set -- "${1%% *}"
  case "$1" in *[!0-9a-f]*|'') return 1;; esac
  [ ${#1} = 64 ] && printf '%s\n' "$1"
}
pkg_vc() { pm dump "$1" 2>/dev/null | awk '/^ *versionCode=/ {sub(/.*versionCode=/, ""); sub(/ .*/, ""); print; exit}'; }
pkg_hidden() { pm dump "$1" 2>/dev/null | grep -q 'hidden=true'; }
pkg_path() { pm path "$1" 2>/dev/null | awk '/^package:/ {sub(/^package:/, ""); print; exit}'; }
# The mic-gain variant for this head unit's model and build.
mic_variant() {
  if printf '%s\n' "$WELT_WBS_PROFILES" | grep -qxF "$(getprop ro.product.model)|$(getprop ro.build.fingerprint)"; then
    echo mic-gain-wbs; else echo mic-gain; fi
}
# The manifest entry whose file an id installs (mic-gain picks its variant).
entry_of() { case "$1" in mic-gain) mic_variant;; whitelist) echo whitelist-recovery;; *) echo "$1";; esac; }
zones() {
  [ -f "$WELT_ZONES" ] || return 0
  awk -F'\t' 'NF >= 3 && $1 ~ /^[A-Z][A-Z]$/ && $3 ~ /^[A-Za-z0-9_.+-]+(\/[A-Za-z0-9_.+-]+)*$/ {print $3}' "$WELT_ZONES" | sort -u
}
# file_status <manifest id> [missing-ok]: the file at the entry's target against its sha256 and
# originalHashes. A missing target is not-current only where the factory has no such file.
file_status() {
  t=$(mf "$1" 6); s=$(mf "$1" 3); o=$(mf "$1" 7)
  [ -n "$t" ] || { echo unknown; return; }
  if [ ! -e "$t" ]; then
    if [ -z "$o" ] || [ "$2" = missing-ok ]; then echo not-current; else echo unsupported; fi; return
  fi
  h=$(sha "$t") || { echo unknown; return; }
  if [ "$h" = "$s" ]; then echo current
  else case ",$o," in *",$h,"*) echo not-current;; *) echo unsupported;; esac; fi
}
# app_status <id>: an APK component. signatureMismatch APKs replace the system file at target;
# the others are installed with pm and read by versionCode.
app_status() {
  [ -z "$(mf "$1" 10)" ] || { echo unsupported; return; }
  [ "$(mf "$1" 8)" = 1 ] && { file_status "$1"; return; }
  v=$(pkg_vc "$(mf "$1" 4)")
  [ -n "$v" ] && [ "$v" -ge "$(mf "$1" 5)" ] && { echo current; return; }
  if [ -n "$(mf "$1" 6)" ]; then
    f=$(file_status "$1"); [ "$f" = current ] && f=not-current; echo "$f"
  else echo not-current; fi
}
hide_status() {
  for p in $1; do
    pm path "$p" >/dev/null 2>&1 || continue
    pkg_hidden "$p" || { echo not-current; return; }
  done
  echo current
}
# myapps_hashes: "<sha256> <apk>" for every APK on the flash drive.
myapps_list() { for a in "$WELT_MYAPPS"/*.apk; do [ -f "$a" ] && echo "$a"; done; }
myapps_status() {
  apks=$(myapps_list); [ -n "$apks" ] || { echo unsupported; return; }
  paths=$(pm list packages -f 2>/dev/null | awk '/^package:\/data\/app\// {sub(/^package:/, ""); sub(/=[^=]*$/, ""); print}')
  [ -n "$paths" ] || { echo not-current; return; }
  # One JVM run hashes every APK; an APK counts as installed when an installed copy has its hash.
  CLASSPATH="$jar" app_process / TalleTorHelper hash $apks $paths 2>/dev/null | awk -v d="$WELT_MYAPPS/" '
    index($2, d) == 1 {want[$1] = 1; next} {have[$1] = 1}
    END {n = 0; for (h in want) if (!(h in have)) n++; print n ? "not-current" : "current"}'
}
# status <id> [value]: current | not-current | unknown | unsupported from the head unit's state.
status() {
  case "$1" in
    whitelist) file_status whitelist-recovery missing-ok;;
    adb-autostart)
      sb=$(file_status adb-init-board); sr=$(file_status adb-init-rule)
      case "$sb $sr" in
        'current current') echo current;; *unknown*) echo unknown;; *unsupported*) echo unsupported;; *) echo not-current;;
      esac;;
    launcher|systemui|vehicle|settings|dvr|assistant|radio|open-headunit) app_status "$1";;
    carservice) file_status carservice;;
    mic-gain) file_status "$(mic_variant)";;
    time)
      p=$(file_status ntp-probe); s=$(file_status ntp-script)
      case "$p $s" in
        *unsupported*) echo unsupported;; *unknown*) echo unknown;;
        'current current') [ "$(settings get global auto_time)" = 1 ] && echo current || echo not-current;;
        *) echo not-current;;
      esac;;
    locale) [ "$(getprop persist.sys.locale)" = "$WELT_LOCALE" ] && echo current || echo not-current;;
    timezone)
      z=$(getprop persist.sys.timezone); list=$(zones)
      if [ -z "$list" ]; then echo unsupported
      elif [ -n "$2" ]; then [ "$z" = "$2" ] && echo current || echo not-current
      elif printf '%s\n' "$list" | grep -qxF "$z"; then echo current
      else echo not-current; fi;;
    hide-apps) hide_status "$WELT_HIDE_APPS";;
    hide-activation) hide_status "$WELT_HIDE_ACTIVATION";;
    my-apps) myapps_status;;
    *) echo unknown;;
  esac
}

# Mount point that holds a path: /system, rootfs "/", or none for /data and the flash drive.
mount_of() { case "$1" in /system/*) echo /system;; /data/*|/mnt/*|/sdcard/*) ;; /*) echo /;; esac; }
is_mode() { awk -v m="$1" -v o="$2" '$2 == m {split($4, v, ","); if (v[1] == o) f = 1} END {exit !f}' /proc/mounts; }
remount() { mount -o "remount,$1" "$2" >/dev/null 2>&1; is_mode "$2" "$1"; }
# put_file <source|-> <target> <sha256|->: replaces (or with "-" removes) a device file, with its
# file system writable only for the copy, then confirms the result by hash. A mount that cannot
# be made read-only again leaves $blockfile (the reboot block) when the caller set one.
put_file() {
  m=$(mount_of "$2"); rc=0
  if [ -n "$m" ] && ! remount rw "$m"; then say "Не удалось открыть $m для записи."; return 1; fi
  if [ "$1" = - ]; then rm -f "$2" || rc=1
  else
    mkdir -p "${2%/*}/" && cp "$1" "$2.welt-new" && chmod 644 "$2.welt-new" && mv "$2.welt-new" "$2" || rc=1
    case "$2" in *.rc|*.sh|*/xbin/*|*/bin/*) chmod 750 "$2";; esac
    rm -f "$2.welt-new"
  fi
  sync
  if [ -n "$m" ] && ! remount ro "$m"; then
    say "WELT_REBOOT_BLOCKED: $m осталась доступной для записи."
    [ -z "$blockfile" ] || : > "$blockfile"
    return 1
  fi
  [ $rc = 0 ] || { say "Не удалось записать $2."; return 1; }
  if [ "$1" = - ]; then [ ! -e "$2" ]; else [ "$(sha "$2")" = "$3" ] || { say "Контрольная сумма $2 не совпала."; return 1; }; fi
}
# pm_install <apk>: "pm install -r", successful only with pm's Success line.
pm_install() {
  out=$(pm install -r "$1" 2>&1); say "$out"
  printf '%s\n' "$out" | grep -qx 'Success'
}
# Root filesystem identity, in the form the reboot check compares.
rootfs_identity() {
  rd=$(awk '$5 == "/" {n++; d = $3} END {if (n == 1) print d}' /proc/self/mountinfo)
  case "$rd" in 179:10) rp=rootfs; rb=mmcblk0p10;; 179:11) rp=rootfsb; rb=mmcblk0p11;; *) return 1;; esac
  [ "$(cat "/sys/class/block/$rb/dev" 2>/dev/null)" = "$rd" ] && echo "$rp $rb $rd"
}
flash_present() { awk '$2 == "/mnt/udisk" {f = 1} END {exit !f}' /proc/mounts; }

# apply_state <state file> <backup dir>: puts back what the backup recorded. Lines:
# file <target> <blob|-> <sha|->, pkg <package> <blob|-> <versionCode|->, prop <key> <value>,
# setting <ns> <key> <value|null>, hidden <package> 0|1, home <component|->, pkgset <blob> (user
# apps missing from that package list and not TalleTor's own are removed: the my-apps rollback).
apply_state() {
  while read -r kind k1 k2 k3 <&3; do
    case "$kind" in
      file) if [ "$k2" = - ]; then put_file - "$k1" - || return 1; else put_file "$2/$k2" "$k1" "$k3" || return 1; fi
        [ -z "$holdfile" ] || [ -z "$(mount_of "$k1")" ] || say "file $k1 $k3" >> "$holdfile";;
      pkg)
        if [ "$k2" != - ]; then
          pm_install "$2/$k2" || { say "Android отказал в установке прежней версии $k1 (например, понижение версии). Восстановление остановлено, данные приложения не удалены."; return 1; }
        elif pkg_path "$k1" | grep -q '^/data/app/'; then
          out=$(pm uninstall "$k1" 2>&1); say "$out"; printf '%s\n' "$out" | grep -qx Success || return 1
        fi
        if [ "$k3" != - ]; then [ "$(pkg_vc "$k1")" = "$k3" ] || { say "Версия $k1 не восстановлена."; return 1; }
        elif [ "$k2" = - ]; then [ -z "$(pkg_path "$k1")" ] || { say "$k1 не удалён."; return 1; }; fi;;
      prop) setprop "$k1" "$k2${k3:+ $k3}" && [ "$(getprop "$k1")" = "$k2${k3:+ $k3}" ] || return 1;;
      setting) if [ "$k3" = null ]; then settings delete "$k1" "$k2" >/dev/null; else settings put "$k1" "$k2" "$k3"; fi
        [ "$(settings get "$k1" "$k2")" = "$k3" ] || return 1;;
      hidden) if [ "$k2" = 1 ]; then pm hide "$k1" >/dev/null; pkg_hidden "$k1" || return 1
        else pm unhide "$k1" >/dev/null; ! pkg_hidden "$k1" || return 1; fi;;
      home) [ "$k1" = - ] || { pm set-home-activity "$k1" >/dev/null && [ "$(pm query-home)" = "$k1" ]; } || return 1;;
      pkgset)
        for p in $(pm list packages -f -u | awk '/^package:\/data\/app\// {sub(/.*=/, ""); print}'); do
          grep -qx "package:$p" "$2/$k1" && continue
          printf '%s\n' "$WELT_MANIFEST" | cut -d'|' -f4 | grep -qx "$p" && continue
          out=$(pm uninstall "$p" 2>&1); say "$out"; printf '%s\n' "$out" | grep -qx Success || return 1
        done;;
    esac
  done 3< "$1"
}
# check_holds <stage>: after the restart, every recorded expectation must hold; then the holds go.
check_holds() {
  [ -d "$1/holds" ] || return 0
  for h in "$1"/holds/*; do
    [ -f "$h" ] || continue
    while read -r kind a b <&3; do
      case "$kind" in
        file) if [ "$b" = - ]; then [ ! -e "$a" ]; else [ "$(sha "$a")" = "$b" ]; fi;;
        pkgvc) [ "$(pkg_vc "$a")" = "$b" ];;
        prop) [ "$(getprop "$a")" = "$b" ];;
        *) false;;
      esac || { say "WELT_POSTBOOT_CHECK_FAILED ${h##*/}: $kind $a"; return 1; }
    done 3< "$h"
  done
  for m in /system /; do is_mode "$m" ro || { say "WELT_POSTBOOT_CHECK_FAILED mount: $m"; return 1; }; done
  rm -rf "$1/holds"
}
