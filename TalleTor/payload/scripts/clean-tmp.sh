# TalleTor: removes everything in /data/local/tmp. Sent as the text of one shell command (not
# staged); prints WELT_OK clean-tmp only when the folder is confirmed empty.
[ "$(id -u)" = 0 ] || { echo "Нет прав root (UID 0) на ГУ."; exit 1; }
t=/data/local/tmp
[ -d "$t" ] && [ ! -L "$t" ] || { echo "$t не найден."; exit 1; }
rm -rf "$t"/* "$t"/.[!.]* "$t"/..?*
for e in "$t"/* "$t"/.[!.]* "$t"/..?*; do
  if [ -e "$e" ] || [ -L "$e" ]; then echo "Не удалось удалить $e."; exit 1; fi
done
echo "WELT_OK clean-tmp"
