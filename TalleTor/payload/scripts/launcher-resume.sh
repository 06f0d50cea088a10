#!/system/bin/sh
# TalleTor: completes an interrupted launcher installation.
#   sh launcher-resume.sh check|finish <stage> <originalStage> <archiveSha256> <restoreSha256> <originalIndex>
# check confirms the original stage and its backups are the named ones, then prints
# WELT_LAUNCHER_RESUME_REBOOT_REQUIRED (the launcher still needs a restart) or
# WELT_LAUNCHER_RESUME_ALREADY_REGISTERED. finish registers the launcher as home, confirms it,
# removes the original stage and prints WELT_LAUNCHER_RESUME_OK.
action=$1 stage=$2 orig=$3 archive=$4 restore=$5 index=$6
fail() { printf '%s\n' "$*"; exit 1; }
[ $# = 6 ] || fail "usage: launcher-resume.sh check|finish <stage> <originalStage> <archive> <restore> <index>"
for p in "$stage" "$orig"; do
  case "$p" in /data/local/tmp/talletor-*/*|*..*) fail "Некорректный каталог: $p";; /data/local/tmp/talletor-?*) ;; *) fail "Некорректный каталог: $p";; esac
done
for h in "$archive" "$restore" "$index"; do
  case "$h" in *[!0-9a-f]*) fail "Некорректная контрольная сумма.";; esac; [ ${#h} = 64 ] || fail "Некорректная контрольная сумма."
done
[ "$stage" != "$orig" ] || fail "Каталоги совпадают."
jar="$stage/TalleTorHelper.jar"
. "$stage/scripts/payload-rules.sh" || fail "Не найден payload-rules.sh."
pkg=$(mf launcher 4); want=$(mf launcher 5); act=$(mf launcher 9)
confirm_original() {
  [ -d "$orig" ] && [ ! -L "$orig" ] || fail "Каталог прежней установки не найден: $orig."
  [ "$(sha "$orig/backups/backup.tar")" = "$archive" ] || fail "backup.tar прежней установки не совпадает."
  [ "$(sha "$orig/backups/restore.sh")" = "$restore" ] || fail "restore.sh прежней установки не совпадает."
  [ "$(grep -c "verify-restore \"\$b\" '$index'" "$orig/backups/restore.sh")" = 1 ] || fail "Индекс резервной копии не совпадает."
  grep -q "^selection='\(.*,\)\{0,1\}launcher\(,.*\)\{0,1\}'\$" "$orig/backups/restore.sh" || fail "Прежняя установка не включала лаунчер."
}
held() { [ -d "$orig/holds" ] && [ -n "$(ls "$orig/holds")" ]; }
installed() { v=$(pkg_vc "$pkg"); [ -n "$v" ] && [ "$v" -ge "$want" ]; }
case "$action" in
check)
  confirm_original
  if ! installed; then
    [ "$(sha "$stage/$(mf launcher 2)")" = "$(mf launcher 3)" ] || fail "Лаунчер не загружен на ГУ."
    pm_install "$stage/$(mf launcher 2)" && installed || fail "Android отказал в установке лаунчера."
    say WELT_LAUNCHER_RESUME_REBOOT_REQUIRED
  elif held; then say WELT_LAUNCHER_RESUME_REBOOT_REQUIRED
  else say WELT_LAUNCHER_RESUME_ALREADY_REGISTERED; fi;;
finish)
  if [ -e "$orig" ]; then confirm_original; ! held || fail "Перезагрузка после установки не подтверждена."; fi
  installed || fail "WELT_HOME_UNCONFIRMED: лаунчер не установлен."
  pm set-home-activity "$act" >/dev/null 2>&1
  [ "$(pm query-home 2>/dev/null)" = "$act" ] || fail "WELT_HOME_UNCONFIRMED: главный экран не подтверждён."
  rm -rf "$orig"; [ ! -e "$orig" ] || fail "Не удалось удалить $orig."
  say WELT_LAUNCHER_RESUME_OK;;
*) fail "usage: launcher-resume.sh check|finish ...";;
esac
