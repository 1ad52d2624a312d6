#!/usr/bin/env bash
# Builds both programs into out/ and runs every job the way a user runs it: DMAIPro.exe against the stand-in
# bot (stubs/), Setup.exe on small payloads made by tests/mkpak.sh. Prints "N passed, N failed"; exits 1 on a failure.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
dotnet build DMAIPro -c Release -o out/DMAIPro -nologo -v q || exit 1
dotnet build DMAIProSetup -c Release -o out/Setup -nologo -v q || exit 1

work=$(mktemp -d)
export HOME=$work/home LANG=C LC_ALL=C MONO_IOMAP=all DMAIPRO_BROWSER_LOG=$work/browser.log
export ADMIN_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export IGBOT_DATA_DIR=$work/bot/data
mkdir -p "$HOME"
trap 'pkill -f "server.py $ADMIN_PORT" ; rm -rf "$work"' EXIT
pass=0; fail=0
check() { if eval "$2"; then pass=$((pass+1)); echo "ok    $1"; else fail=$((fail+1)); echo "FAIL  $1"; fi; }

shell() { (cd stubs/windows && timeout 200 xvfb-run -a mono "$top/out/DMAIPro/DMAIPro.exe" --root=../root "$@"); }
up() { curl -s -o /dev/null -m 3 "http://127.0.0.1:$ADMIN_PORT/api/auth/state"; }
stop_bot() { pkill -f "server.py $ADMIN_PORT"; sleep 0.3; }
opened() { tail -n 1 "$DMAIPRO_BROWSER_LOG" 2>/dev/null; }

# ---- DMAIPro, the desktop shell ----
echo "-- DMAIPro"
shell --nostart
check "--nostart: the bot stays down and the plain panel address opens" '! up && [ "$(opened)" = "http://127.0.0.1:$ADMIN_PORT/" ]'

shell
url=$(opened)
check "start: the bot is started and the panel opens with a one-time code the bot accepts" \
  'up && [[ "$url" == "http://127.0.0.1:$ADMIN_PORT/launch?c="* ]] && [ "$(curl -s -o /dev/null -w %{http_code} "$url")" = 302 ] && [ "$(curl -s -o /dev/null -w %{http_code} "$url")" = 403 ]'

n=$(wc -l < "$DMAIPRO_BROWSER_LOG"); stop_bot
shell --tray
check "--tray: the bot is started and nothing opens" 'up && [ "$(wc -l < "$DMAIPRO_BROWSER_LOG")" = "$n" ]'

out=$(cd stubs/windows && mono "$top/out/DMAIPro/DMAIPro.exe" --root=../root --check); rc=$?
check "--check with the bot up" '[ $rc = 1 ] && [ "$out" = "{\"ok\":false,\"webview2\":null,\"sdk\":false,\"port\":$ADMIN_PORT,\"up\":true,\"lang\":\"en\",\"error\":\"sdk_changed\"}" ]'
stop_bot
out=$(cd stubs/windows && mono "$top/out/DMAIPro/DMAIPro.exe" --root=../root --check)
check "--check with the bot down" '[[ "$out" == *"\"up\":false"* ]]'

out=$(cd stubs/windows && timeout 20 mono "$top/out/DMAIPro/DMAIPro.exe" --root=../root --quit); rc=$?
check "--quit: signals and ends at once, starting nothing" '[ $rc = 0 ] && [ -z "$out" ] && ! up'

r=$work/root; mkdir -p "$r" "$work/dev"
printf 'ADMIN_PORT = "8002"\n# ADMIN_PORT=1\n' > "$r/.env"
port() { mono "$top/out/DMAIPro/DMAIPro.exe" --root="$r" --check "$@" | sed 's/.*"port":\([0-9]*\).*/\1/'; }
a=$(ADMIN_PORT= port); b=$(port); c=$(port --port=9100)
printf 'ADMIN_PORT=8003\n' > "$work/dev/dmaipro-dev.env"; d=$(port)
check "settings: .env, then ADMIN_PORT, then the development file win in turn; --port beats them all" \
  '[ "$a" = 8002 ] && [ "$b" = "$ADMIN_PORT" ] && [ "$c" = 9100 ] && [ "$d" = 8003 ]'

h=$(printf '%s' "$r" | tr 'A-Z' 'a-z' | sha256sum | cut -c1-12)
mkdir -p "$HOME/.local/share/DMAIPro/desktop-$h"; printf '\xef\xbb\xbflang=fa\r\n' > "$HOME/.local/share/DMAIPro/desktop-$h/prefs.txt"
check "language: the saved one is used" '[[ "$(mono "$top/out/DMAIPro/DMAIPro.exe" --root="$r" --check)" == *"\"lang\":\"fa\""* ]]'

# ---- Setup, the installer and uninstaller ----
echo "-- Setup"
kit() { rm -rf "$work/kit"; mkdir -p "$work/kit"; cp out/Setup/Setup.exe "$work/kit/"; }
setup() { (cd "$work/kit" && mono Setup.exe "$@"); }
src=$work/src; mkdir -p "$src/docs" "$src/scripts"; echo "the licence" > "$src/docs/EULA.txt"; head -c 20000 /dev/urandom > "$src/app.bin"
kit; tests/mkpak.sh "$work/kit" "$src" 7000
setup /S /D="$work/inst" /noopen; rc=$?
check "install: /S /D= copies the payload from its parts and writes the log" \
  '[ $rc = 0 ] && cmp -s "$src/app.bin" "$work/inst/app.bin" && cmp -s "$src/docs/EULA.txt" "$work/inst/docs/EULA.txt" && [ -f "$work/inst/Uninstall.exe" ] && grep -q "2 files installed" "$work/inst/logs/setup.log"'

mkdir -p "$src/packages/runtime"; echo "not node" > "$src/packages/runtime/node.exe"; kit; tests/mkpak.sh "$work/kit" "$src"
setup /S /D="$work/bad" /noopen; rc=$?
check "install: a pinned file with another hash is refused before anything is written" \
  '[ $rc = 1 ] && grep -q "node.exe in the setup files is not the genuine one" "$work/bad/logs/setup.log" && [ ! -e "$work/bad/app.bin" ]'
rm -rf "$src/packages"

kit; printf 'DMAIPAK 1\nhuge.bin\t2199023255552\n\n' > "$work/kit/DMAIPro.pak.001"; truncate -s +2T "$work/kit/DMAIPro.pak.001"
setup /S /D="$work/full" /noopen; rc=$?
check "install: too little free space is refused" '[ $rc = 1 ] && grep -q "Not enough free space" "$work/full/logs/setup.log"'

kit; tests/mkpak.sh "$work/kit" "$src"; echo 9.0.0 > "$work/inst/version.txt"
setup /S /D="$work/inst" /noopen; rc1=$?
setup /S /D="$work/inst" /noopen /allowdowngrade; rc2=$?
check "install: a downgrade is refused unless /allowdowngrade" \
  '[ $rc1 = 1 ] && [ $rc2 = 0 ] && [ "$(cat "$work/inst/version.txt")" = 1.0.0 ]'

mcs -nologo -out:"$work/kit/WizardRun.exe" -r:System.Windows.Forms tests/WizardRun.cs
title=$(cd "$work/kit" && timeout 60 xvfb-run -a mono WizardRun.exe Setup.exe "$work/wiz" 2>/dev/null)
check "wizard: the folder page's Install runs to «DMAI Pro is ready»" '[ "$title" = "DMAI Pro is ready" ] && cmp -s "$src/app.bin" "$work/wiz/app.bin"'

(cd "$work/kit" && timeout 60 xvfb-run -a mono Setup.exe /snapshot="$work/snap")
check "/snapshot= writes the wizard's pages and the uninstall page as PNGs" \
  'for f in page-0 page-1 page-2 uninstall/page-0; do [ "$(head -c 4 "$work/snap/$f.png" | tail -c 3)" = PNG ] || exit 1; done'

mkdir -p "$work/inst/data/backups"; echo old > "$work/inst/data/backups/a.bak"; touch -d 2020-01-01 "$work/inst/data/backups/a.bak"; echo new > "$work/inst/data/backups/b.bak"
(cd "$work" && mono "$work/inst/Uninstall.exe" /S /deldata); rc=$?
check "uninstall /S /deldata: the newest backup is saved, then program and data are removed" \
  '[ $rc = 0 ] && [ "$(ls "$HOME/DMAI Pro backups")" = b.bak ] && [ "$(ls "$work/inst")" = Uninstall.exe ]'

setup /S /D="$work/keep" /noopen; mkdir -p "$work/keep/data"; echo x > "$work/keep/data/msg"
(cd "$work" && mono "$work/keep/Uninstall.exe" /S)
check "uninstall /S keeps the data folder" '[ -f "$work/keep/data/msg" ] && [ ! -e "$work/keep/app.bin" ]'

setup /S /D="$work/win" /noopen; mkdir -p "$work/win/data"; echo x > "$work/win/data/msg"
(cd "$work/kit" && timeout 60 xvfb-run -a mono WizardRun.exe Setup.exe "$work/win" uninstall)
check "uninstall window: Uninstall removes the program and keeps the data" '[ -f "$work/win/data/msg" ] && [ ! -e "$work/win/app.bin" ]'

# stubs/windows/cmd.exe does the final delete that Setup hands to cmd.exe, about three seconds after it ends.
setup /S /D="$work/back" /noopen; cp "$work/kit/WizardRun.exe" "$work/copy.exe"
(cd "$work" && PATH="$top/stubs/windows:$PATH" timeout 60 xvfb-run -a mono copy.exe "$work/back/Uninstall.exe" "$work/back" cancel)
for i in $(seq 50); do [ -e "$work/copy.exe" ] || break; sleep 0.2; done
check "uninstall window: Cancel removes nothing and keeps Uninstall.exe; only the TEMP copy goes" \
  '[ ! -e "$work/copy.exe" ] && [ -f "$work/back/Uninstall.exe" ] && [ -f "$work/back/app.bin" ]'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
