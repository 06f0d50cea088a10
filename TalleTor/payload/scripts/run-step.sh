#!/system/bin/sh
# TalleTor install steps on the head unit, driven by AdbTransport:
#   sh <stage>/scripts/run-step.sh <step> <stage> [args]
# Success: exit 0 and exactly one "WELT_OK <step>" line, printed only after the result is checked.
# Failure: a non-zero exit with the reason on the output. A signal ends it with 128+n and a
# WELT_PROCESS_INTERRUPTED line. Steps: preflight, whitelist-check, plan-space[-no-backup] <csv>,
# backup <csv>, prepare-no-backup <csv>, <id> [value], <id>-verify [value], rollback-<id>,
# postboot-cleanup, home, release-staging, release-no-backup, release-upload.
step=$1; stage=$2
[ $# -ge 2 ] || { echo "usage: run-step.sh <step> <stage> [args]"; exit 2; }
shift 2
trap 'echo "WELT_PROCESS_INTERRUPTED status=129"; exit 129' HUP
trap 'echo "WELT_PROCESS_INTERRUPTED status=130"; exit 130' INT
trap 'echo "WELT_PROCESS_INTERRUPTED status=143"; exit 143' TERM
fail() { printf '%s\n' "$*"; exit 1; }
case "$stage" in /data/local/tmp/talletor-*/*|*..*) fail "Некорректный каталог подготовки: $stage";; /data/local/tmp/talletor-?*) ;; *) fail "Некорректный каталог подготовки: $stage";; esac
[ -d "$stage" ] && [ ! -L "$stage" ] || fail "Каталог подготовки не найден: $stage"
jar="$stage/TalleTorHelper.jar"; blockfile="$stage/reboot.blocked"; holdfile=
. "$stage/scripts/payload-rules.sh" || fail "Не найден scripts/payload-rules.sh."
ok() { say "WELT_OK $step"; exit 0; }
bk="$stage/backups"
# ids <csv>: the validated component ids of a selection.
ids() {
  [ -n "$1" ] || fail "Пустой список компонентов."
  for i in $(printf '%s' "$1" | tr ',' ' '); do known_id "$i" || fail "Неизвестный компонент: $i"; echo "$i"; done
}
size() { if [ -f "$1" ]; then wc -c < "$1" | tr -d ' '; else echo 0; fi; }
staged() { f=$(mf "$1" 2); [ -n "$f" ] && [ -f "$stage/$f" ] && echo "$stage/$f"; }
require_staged() {
  src=$(staged "$1") || fail "Файл $(mf "$1" 2) не загружен на ГУ."
  [ "$(sha "$src")" = "$(mf "$1" 3)" ] || fail "Контрольная сумма $(mf "$1" 2) на ГУ не совпала."
}
hold() { mkdir -p "$stage/holds" && say "$2" >> "$stage/holds/$1"; }
reboot_note() { needs_reboot "$1" && say "WELT_REBOOT_REQUIRED $1"; return 0; }
# Payload entries an id installs, and the device paths it changes (for space and backup).
entries() {
  case "$1" in
    whitelist) echo whitelist-recovery;; adb-autostart) echo adb-init-rule adb-init-board;;
    time) echo ntp-probe ntp-script;; mic-gain) mic_variant;;
    launcher|systemui|vehicle|settings|dvr|carservice|assistant|radio|open-headunit) echo "$1";;
  esac
}
is_pm_app() { case "$1" in launcher|systemui|vehicle|settings|dvr|assistant|radio|open-headunit) [ "$(mf "$1" 8)" != 1 ];; *) false;; esac; }

# install_files <id>: every payload file of the id onto its target.
install_files() {
  for e in $(entries "$1"); do
    [ "$(file_status "$e" missing-ok)" = current ] && continue
    require_staged "$e"
    say "$e: $(mf "$e" 6)"
    put_file "$src" "$(mf "$e" 6)" "$(mf "$e" 3)" || fail "Не удалось установить $(mf "$e" 2)."
    needs_reboot "$1" && hold "$1" "file $(mf "$e" 6) $(mf "$e" 3)"
  done
  return 0
}
install() {
  id=$1; value=$2
  b=$(mf "$(entry_of "$id")" 10); [ -z "$b" ] || fail "$b"
  w=$(mf "$(entry_of "$id")" 11); [ -z "$w" ] || say "Внимание: $w"
  case "$id" in
    timezone) zones | grep -qxF "$value" || fail "Часовой пояс $value отсутствует на ГУ.";;
  esac
  case "$(status "$id" "$value")" in
    current) say "$id: уже установлено"; return;;
    unsupported) fail "$id: на ГУ неизвестная версия исходного файла или компонент заблокирован. Изменение не выполняется.";;
    unknown) fail "$id: состояние ГУ не подтверждено. Изменение не выполняется.";;
  esac
  case "$id" in
    whitelist|carservice|mic-gain) install_files "$id";;
    adb-autostart)
      ! flash_present || fail "Извлеките флешку из ГУ: автозапуск ADB проверяется без неё."
      ident=$(rootfs_identity) || fail "Не удалось определить корневой раздел ГУ."
      [ ! -f "$bk/adb-autostart.rootfs.identity" ] || [ "$(cat "$bk/adb-autostart.rootfs.identity")" = "$ident" ] ||
        fail "Корневой раздел изменился после резервного копирования."
      printf '%s\n' "$ident" > "$stage/adb-rootfs.identity" && : > "$stage/rootfs.reboot-check" || fail "Не удалось записать $stage."
      install_files "$id";;
    time)
      say "ntp-probe, ntp-script"; install_files time
      settings put global auto_time 1 && settings put global ntp_server "$WELT_NTP_SERVER" || fail "Не удалось включить автоматическое время.";;
    locale) setprop persist.sys.locale "$WELT_LOCALE" || fail "Не удалось установить локаль."
      hold locale "prop persist.sys.locale $WELT_LOCALE";;
    timezone) settings put global auto_time_zone 0; setprop persist.sys.timezone "$value" || fail "Не удалось установить часовой пояс.";;
    hide-apps|hide-activation)
      [ "$id" = hide-apps ] && list=$WELT_HIDE_APPS || list=$WELT_HIDE_ACTIVATION
      for p in $list; do
        pm path "$p" >/dev/null 2>&1 || continue
        pm hide "$p" || fail "Не удалось скрыть $p."
      done;;
    my-apps)
      apks=$(myapps_list); [ -n "$apks" ] || fail "На флешке нет каталога myapps с APK."
      for a in $apks; do pm_install "$a" || fail "Не удалось установить $a."; done;;
    *)
      if is_pm_app "$id"; then
        require_staged "$id"
        pm_install "$src" || fail "Android отказал в установке $(mf "$id" 2)."
        needs_reboot "$id" && hold "$id" "pkgvc $(mf "$id" 4) $(mf "$id" 5)"
      else
        install_files "$id"; hold "$id" "pkgvc $(mf "$id" 4) $(mf "$id" 5)"
      fi;;
  esac
  [ "$(status "$id" "$value")" = current ] || fail "Проверка после установки $id не прошла."
  reboot_note "$id"
}

# Backup: what each id changes, recorded as apply_state lines with the original files as blobs.
save_file() {
  t=$(mf "$1" 6); n="f/$1.orig"
  if [ -f "$t" ]; then
    cp "$t" "$w/$n" && h=$(sha "$w/$n") || fail "Не удалось сохранить $t."
    say "file $t $n $h"
  else say "file $t - -"; fi >> "$st"
}
save_pkg() {
  p=$(mf "$1" 4); path=$(pkg_path "$p"); vc=$(pkg_vc "$p")
  case "$path" in
    /data/app/*) cp "$path" "$w/f/$1.apk" || fail "Не удалось сохранить $path."; say "pkg $p f/$1.apk $vc";;
    '') say "pkg $p - -";;
    *) say "pkg $p - $vc";;
  esac >> "$st"
}
save_setting() { say "setting $1 $2 $(settings get "$1" "$2")" >> "$st"; }
save_hidden() {
  for p in $1; do pm path "$p" >/dev/null 2>&1 || continue
    pkg_hidden "$p" && say "hidden $p 1" >> "$st" || say "hidden $p 0" >> "$st"; done
}
save_state() {
  st="$w/c/$1.state"; : > "$st"
  case "$1" in
    whitelist) save_file whitelist-recovery;;
    adb-autostart) save_file adb-init-board; save_file adb-init-rule
      rootfs_identity > "$bk/adb-autostart.rootfs.identity" || fail "Не удалось определить корневой раздел ГУ.";;
    carservice) save_file carservice;;
    mic-gain) save_file "$(mic_variant)";;
    time) save_file ntp-probe; save_file ntp-script; save_setting global auto_time; save_setting global ntp_server;;
    locale) say "prop persist.sys.locale $(getprop persist.sys.locale)" >> "$st";;
    timezone) say "prop persist.sys.timezone $(getprop persist.sys.timezone)" >> "$st"; save_setting global auto_time_zone;;
    hide-apps) save_hidden "$WELT_HIDE_APPS";;
    hide-activation) save_hidden "$WELT_HIDE_ACTIVATION";;
    my-apps) pm list packages -u > "$w/f/my-apps.before" && say "pkgset f/my-apps.before" >> "$st";;
    launcher) save_pkg launcher; h=$(pm query-home 2>/dev/null); say "home ${h:--}" >> "$st";;
    *) if is_pm_app "$1"; then save_pkg "$1"; else save_file "$1"; fi;;
  esac
}
# restore.sh: a standalone copy of the rules plus the restore and post-boot actions.
# (No here-documents: Android 6 mksh cannot always create their temporary files.)
RESTORE_HEAD='fail() { say "$*"; exit 1; }
case "$1" in
restore)
  dir=$2
  [ -f "$dir/backup.tar" ] && [ -f "$dir/TalleTorHelper.jar" ] || fail "Нет backup.tar или TalleTorHelper.jar в $dir."
  jar="$dir/TalleTorHelper.jar"; b="$dir/b"; blockfile="$dir/reboot.blocked"; holdfile=
  rm -rf "$b" && mkdir "$b" && tar -xf "$dir/backup.tar" -C "$b" || fail "Не удалось распаковать backup.tar."'
RESTORE_BODY='  bdir=$b
  for k in serialno:ro.serialno model:ro.product.model fingerprint:ro.build.fingerprint; do
    [ "$(getprop "${k#*:}")" = "$(sed -n "s/^${k%%:*}=//p" "$bdir/meta.txt")" ] ||
      fail "Резервная копия принадлежит другой ГУ или прошивке."
  done
  # A rootfs change makes the reboot check of this folder cover rootfs too.
  [ ! -f "$bdir/c/adb-autostart.state" ] || { rootfs_identity > "$dir/adb-rootfs.identity" && : > "$dir/rootfs.reboot-check"; } ||
    fail "Не удалось определить корневой раздел ГУ."
  for s in "$bdir"/c/*.state; do
    id=${s##*/}; id=${id%.state}
    apply_state "$s" "$bdir" || fail "Возврат $id не выполнен."
    say "restored $id"; needs_reboot "$id" && say "WELT_REBOOT_REQUIRED $id"
  done
  rm -rf "$dir/b"
  say "WELT_OK restore";;
postboot-cleanup)
  jar="$stage/TalleTorHelper.jar"
  [ -d "$stage" ] || fail "Каталог $stage не найден."
  check_holds "$stage" || exit 1
  rm -rf "$stage"; [ ! -e "$stage" ] || fail "Не удалось удалить $stage."
  say "WELT_OK postboot-cleanup";;
*) fail "usage: restore.sh restore <dir> | postboot-cleanup";;
esac'
write_restore() {
  { say '#!/system/bin/sh'
    say "# TalleTor restore script: sh restore.sh restore <dir> | sh restore.sh postboot-cleanup"
    say "# WELT_POSTBOOT_CLEANUP_V1"
    say "stage='$stage'"
    say "selection='$1'"
    cat "$stage/scripts/payload-rules.sh"
    printf '%s\n' "$RESTORE_HEAD"
    say "  CLASSPATH=\"\$jar\" app_process / TalleTorHelper verify-restore \"\$b\" '$2' >/dev/null || fail \"Архив резервной копии повреждён.\""
    printf '%s\n' "$RESTORE_BODY"
  } > "$w/restore.sh"
}
backup() {
  list=$(ids "$1") || fail "$list"; w="$bk/work"
  [ ! -e "$bk/backup.tar" ] || fail "Резервная копия уже существует: $bk."
  rm -rf "$w" && mkdir -p "$w/c" "$w/f" || fail "Не удалось создать $w."
  { say "serialno=$(getprop ro.serialno)"; say "model=$(getprop ro.product.model)"
    say "fingerprint=$(getprop ro.build.fingerprint)"; say "stage=$stage"; say "selection=$1"; } > "$w/meta.txt"
  for id in $list; do save_state "$id"; done
  files=$(cd "$w" && for f in meta.txt c/* f/*; do [ -f "$f" ] && echo "$f"; done)
  for f in $files; do say "$(sha "$w/$f")|$(size "$w/$f")|$f"; done > "$bk/index.tmp" || fail "Не удалось составить индекс."
  grep -q '^[0-9a-f]\{64\}|' "$bk/index.tmp" && ! grep -qv '^[0-9a-f]\{64\}|' "$bk/index.tmp" || fail "Не удалось вычислить контрольные суммы."
  mv "$bk/index.tmp" "$w/index.txt"
  index=$(sha "$w/index.txt") || fail "Нет индекса."
  write_restore "$1" "$index"
  (cd "$w" && tar -cf "$bk/backup.tar" index.txt restore.sh $files) || fail "Не удалось создать backup.tar."
  cp "$w/restore.sh" "$bk/restore.sh" && rm -rf "$w" || fail "Не удалось записать restore.sh."
  mkdir "$w" && tar -xf "$bk/backup.tar" -C "$w" && cmp -s "$w/restore.sh" "$bk/restore.sh" &&
    CLASSPATH="$jar" app_process / TalleTorHelper verify-restore "$w" "$index" >/dev/null || fail "Проверка резервной копии не прошла."
  rm -rf "$w"
  say "WELT_BACKUP_ARCHIVE $(sha "$bk/backup.tar") $(size "$bk/backup.tar")"
  say "WELT_BACKUP_RESTORE $(sha "$bk/restore.sh") $(size "$bk/restore.sh")"
}
rollback() {
  id=$1; w="$bk/b"
  [ -f "$bk/backup.tar" ] && [ -f "$bk/restore.sh" ] || fail "Нет резервной копии в $bk."
  index=$(sed -n "s/.*verify-restore \"\$b\" '\([0-9a-f]\{64\}\)'.*/\1/p" "$bk/restore.sh")
  rm -rf "$w" && mkdir "$w" && tar -xf "$bk/backup.tar" -C "$w" || fail "Не удалось распаковать backup.tar."
  CLASSPATH="$jar" app_process / TalleTorHelper verify-restore "$w" "$index" >/dev/null || fail "Архив резервной копии повреждён."
  [ -f "$w/c/$id.state" ] || fail "В резервной копии нет $id."
  if needs_reboot "$id"; then rm -f "$stage/holds/$id"; mkdir -p "$stage/holds"; holdfile="$stage/holds/$id"; fi
  if [ "$id" = adb-autostart ]; then
    rootfs_identity > "$stage/adb-rootfs.identity" && : > "$stage/rootfs.reboot-check" || fail "Не удалось определить корневой раздел ГУ."
  fi
  apply_state "$w/c/$id.state" "$w" || fail "Возврат $id не выполнен."
  rm -rf "$w"
  reboot_note "$id"
}
plan_space() {
  list=$(ids "$1") || fail "$list"; data=1048576; system=0
  : > "$stage/space-input.tsv"
  for id in $list; do
    b=$(mf "$(entry_of "$id")" 10); [ -z "$b" ] || fail "$b"
    case "$(status "$id")" in
      unsupported) fail "$id: на ГУ неизвестная версия исходного файла. Изменение не выполняется.";;
      unknown) fail "$id: состояние ГУ не подтверждено.";;
    esac
    if is_pm_app "$id"; then
      v=$(pkg_vc "$(mf "$id" 4)")
      [ -z "$v" ] || [ "$v" -le "$(mf "$id" 5)" ] || fail "На ГУ установлена более новая версия $(mf "$id" 2) ($v). Понижение версии не выполняется."
    fi
    # id, entry, bytes to write, partition, bytes the backup keeps
    for e in $(entries "$id"); do
      n=$(size "$(staged "$e")"); t=$(mf "$e" 6)
      if is_pm_app "$id"; then t=$(pkg_path "$(mf "$id" 4)"); p=data; case "$t" in /data/*) ;; *) t=;; esac
      else p=$(mount_of "$t"); p=${p:-data}; fi
      o=$(size "$t"); [ "$2" = 1 ] || o=0
      printf '%s\t%s\t%s\t%s\t%s\n' "$id" "$e" "$n" "$p" "$o" >> "$stage/space-input.tsv"
    done
    [ "$id" != my-apps ] || for a in $(myapps_list); do printf 'my-apps\t%s\t%s\tdata\t0\n' "${a##*/}" "$(size "$a")"; done >> "$stage/space-input.tsv"
  done
  data=$((data + $(awk -F'\t' '$4 == "data" {n += $3} {n += 2 * $5} END {printf "%d", n}' "$stage/space-input.tsv")))
  system=$(awk -F'\t' '$4 == "/system" {n += $3} END {printf "%d", n}' "$stage/space-input.tsv")
  df=$(CLASSPATH="$jar" app_process / TalleTorHelper space /data) && sf=$(CLASSPATH="$jar" app_process / TalleTorHelper space /system) ||
    fail "Не удалось определить свободное место на ГУ."
  case "$df$sf" in *[!0-9]*|'') fail "Не удалось определить свободное место на ГУ.";; esac
  dd=$((data - df)); [ $dd -gt 0 ] || dd=0; sd=$((system - sf)); [ $sd -gt 0 ] || sd=0
  if [ $dd -gt 0 ] || [ $sd -gt 0 ]; then
    # The marker stands on its own line, after the "ADB: " prefix of the caller's message.
    printf '%s\n' "Недостаточно места на ГУ."
    fail "SPACE_DEFICIT data=$dd system=$sd data_free=$df data_required=$data system_free=$sf system_required=$system"
  fi
}
release() {
  if [ -d "$stage/holds" ] && [ -n "$(ls "$stage/holds")" ]; then fail "WELT_HOLD_RETAINED $(ls "$stage/holds" | tr '\n' ' ')"; fi
  [ ! -e "$stage/reboot.blocked" ] || fail "WELT_REBOOT_BLOCKED: каталог сохранён для проверки."
  rm -rf "$stage"; [ ! -e "$stage" ] || fail "Не удалось удалить $stage."
}

case "$step" in
preflight)
  [ "$(id -u)" = 0 ] || fail "Нет прав root (UID 0) на ГУ."
  case "$(getprop ro.product.model)" in CQ1301*) ;; *) fail "Неподдерживаемая модель ГУ: $(getprop ro.product.model).";; esac
  [ "$(getprop ro.build.version.sdk)" = 23 ] || fail "Нужен Android 6 (SDK 23), на ГУ: $(getprop ro.build.version.sdk)."
  [ "$(getprop ro.product.cpu.abi)" = armeabi-v7a ] || fail "Неподдерживаемая архитектура: $(getprop ro.product.cpu.abi)."
  [ "$(cat "$stage/.client-owner" 2>/dev/null)" = "${stage##*/talletor-}" ] || fail "Каталог подготовки принадлежит другому сеансу."
  for c in pm settings getprop setprop mount awk tar app_process; do command -v "$c" >/dev/null 2>&1 || fail "На ГУ нет команды $c."; done
  [ "$(sha "$stage/scripts/payload-rules.sh")" ] || fail "TalleTorHelper.jar не запускается на ГУ."
  [ -n "$WELT_MANIFEST" ] || fail "Пустой список компонентов в payload-rules.sh."
  ok;;
whitelist-check)
  s=$(status whitelist)
  case "$s" in
    current) say "Разрешение установки приложений уже исправлено.";;
    not-current) say "Разрешение установки приложений будет исправлено.";;
    *) fail "Файл разрешения установки $(mf whitelist-recovery 6) неизвестной версии ($s). Изменение не выполняется.";;
  esac; ok;;
plan-space) plan_space "$1" 1; ok;;
plan-space-no-backup) plan_space "$1" 0; ok;;
backup) backup "$1"; ok;;
prepare-no-backup)
  for i in $(ids "$1"); do [ "$i" != adb-autostart ] || fail "Для постоянного ADB нужна резервная копия."; done
  [ ! -e "$bk" ] || fail "В каталоге подготовки уже есть резервная копия."
  ok;;
rollback-*) id=${step#rollback-}; known_id "$id" || fail "Неизвестный компонент: $id"; rollback "$id"; ok;;
*-verify)
  id=${step%-verify}; known_id "$id" || fail "Неизвестный компонент: $id"
  s=$(status "$id" "$1"); [ "$s" = current ] || fail "Проверка $id не прошла: $s."
  [ "$id" != adb-autostart ] || [ "$(cat "$stage/adb-rootfs.identity" 2>/dev/null)" = "$(rootfs_identity)" ] || fail "Проверка корневого раздела не прошла."
  ok;;
postboot-cleanup)
  check_holds "$stage" || exit 1
  ok;;
home)
  a=$(mf launcher 9); v=$(pkg_vc "$(mf launcher 4)")
  [ -n "$v" ] && [ "$v" -ge "$(mf launcher 5)" ] || fail "WELT_HOME_UNCONFIRMED: лаунчер не установлен."
  pm set-home-activity "$a" >/dev/null 2>&1
  [ "$(pm query-home 2>/dev/null)" = "$a" ] || fail "WELT_HOME_UNCONFIRMED: главный экран не подтверждён."
  ok;;
release-staging|release-no-backup)
  [ "$step" = release-staging ] || [ ! -e "$bk" ] || fail "В каталоге подготовки есть резервная копия."
  release; ok;;
release-upload)
  if [ -d "$stage/holds" ] && [ -n "$(ls "$stage/holds")" ]; then fail "WELT_HOLD_RETAINED"; fi
  [ ! -e "$stage/reboot.blocked" ] || fail "WELT_REBOOT_BLOCKED"
  ok;;
*)
  known_id "$step" || fail "Неизвестный шаг: $step"
  install "$step" "$1"; ok;;
esac
