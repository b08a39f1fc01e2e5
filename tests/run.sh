#!/usr/bin/env bash
# Drives the built Setup.exe and the installed Uninstall.exe as a user does, with /testmode, in a
# temporary folder only. Needs a display: make test runs it under xvfb-run.
set -u
cd "$(dirname "$0")/.."
B=$PWD/build T=$(mktemp -d); trap 'rm -rf "$T"' EXIT
export TMPDIR=$T/tmp HOME=$T/home; mkdir -p "$TMPDIR" "$HOME"
pass=0 fail=0
check(){ if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }
# Polls a condition for up to ten seconds.
until_true(){ for i in $(seq 50); do eval "$1" && return 0; sleep 0.2; done; return 1; }
setup(){ mono "$B/Setup.exe" /silent /testmode "$@" 2>"$T/err"; }
install(){ setup "/dir=$1" "/rom=$B/dkong.zip"; }
uninstall(){ mono "$1/Uninstall.exe" /silent /testmode; }
listed(){ sed 's/^\xEF\xBB\xBF//' "$1/installed-files.txt" | grep -qxF "$2"; }
window(){ xdotool search --onlyvisible --name "$1" 2>/dev/null | head -1; }
# Clicks Install (or Finish) once the wizard is shown and has had a moment to take input.
click(){ until_true '[ -n "$(window "Setup 1.0.2")" ]'; sleep 1; xdotool mousemove --window "$(window "Setup 1.0.2")" 620 360 click 1; }

# 1. Silent install, and the folder and ROM rules it refuses.
D=$T/a/DK; setup "/dir=$D" "/rom=$B/dkong.zip" "/log=$T/a.log"; rc=$?
check "silent install exits 0" '[ $rc = 0 ]'
for f in DonkeyKong.exe Uninstall.exe docs/INSTALLATION.html docs/SETUP.html assets/pixels.json assets/boards.json assets/music/barrels.wav assets/music/intro.wav roms/dkong.zip install-variant.txt installed-files.txt; do
  check "$f installed and listed" '[ -f "$D/$f" ] && listed "$D" "$f"'
done
check "variant is WITHOUT-ROM" '[ "$(cat "$D/install-variant.txt")" = WITHOUT-ROM ]'
check "no tools, imports or staging left" '[ ! -e "$D/tools" ] && [ ! -e "$D/.rom-import" ] && [ "$(ls -A "$T/a")" = DK ]'
check "log ends with SUCCESS" '[ "$(tail -n 1 "$T/a.log")" = "SUCCESS: $D" ]'
mkdir -p "$T/r" "$T/full"; (cd "$T/r" && unzip -q "$B/dkong.zip" && printf X | dd of=c_5et_g.bin conv=notrunc status=none && zip -q ../damaged.zip *)
cp "$B/dkong.zip" "$T/missing.zip"; zip -qd "$T/missing.zip" v-5e.bpr; mkdir "$T/r/sub"; cp "$B/dkong.zip" "$T/twice.zip"; (cd "$T/r" && cp v-5e.bpr sub && zip -q ../twice.zip sub/v-5e.bpr); touch "$T/full/x"
refuse(){ # name, message, folder, rom
  msg=$2 dir=$3 before=$(ls -A "$3" 2>&1); setup "/dir=$dir" "/rom=$4"; rc=$?
  check "$1 refused" '[ $rc = 1 ] && grep -qF "$msg" "$T/err" && [ "$(ls -A "$dir" 2>&1)" = "$before" ]'
}
refuse "no ROM file" "Select your supported dkong.zip" "$T/e/DK" "$T/none.zip"
refuse "changed chip" "Unsupported or damaged ROM chip: c_5et_g.bin" "$T/e/DK" "$T/damaged.zip"
refuse "missing chip" "Unsupported ROM set: missing or invalid v-5e.bpr" "$T/e/DK" "$T/missing.zip"
refuse "chip twice" "Unsupported ROM set: missing or invalid v-5e.bpr" "$T/e/DK" "$T/twice.zip"
refuse "folder of other files" "Choose an empty folder" "$T/full" "$B/dkong.zip"
# Mono trims "/" to "", which Path.GetPathRoot refuses with a message of its own.
refuse "drive root" "" / "$B/dkong.zip"

# 2. Reinstall keeps old entries; a failing reinstall rolls back.
D=$T/b/DK; install "$D"; echo old-only.txt >> "$D/installed-files.txt"; install "$D"; rc=$?
check "reinstall keeps an old-only entry" '[ $rc = 0 ] && listed "$D" old-only.txt'
echo mine > "$D/DonkeyKong.exe"; rm -rf "$D/Uninstall.exe" "$D/docs"; echo file > "$D/docs"; install "$D"; rc=$?
check "failed reinstall restores and deletes" '[ $rc = 1 ] && [ "$(cat "$D/DonkeyKong.exe")" = mine ] && [ ! -e "$D/Uninstall.exe" ] && [ "$(ls -A "$T/b")" = DK ]'

# 3. Uninstall removes what the list names and itself, keeps the game's own files, and refuses bad lists.
D=$T/c/DK; install "$D"; uninstall "$D"; rc=$?
check "uninstall removes the folder" '[ $rc = 0 ] && until_true "[ ! -e \"$D\" ]"'
D=$T/d/DK; install "$D"; mkdir "$D/saves"; echo 1 > "$D/saves/slot1"; uninstall "$D"; rc=$?
check "uninstall keeps saves" '[ $rc = 0 ] && until_true "[ ! -e \"$D/Uninstall.exe\" ]" && [ "$(cd "$D" && find . | sort | tr "\n" " ")" = ". ./saves ./saves/slot1 " ]'
D=$T/f/DK; install "$D"; echo ../x >> "$D/installed-files.txt"; touch "$T/f/x"; uninstall "$D"; rc=$?
check "entry outside the folder refused" '[ $rc = 1 ] && [ -f "$D/DonkeyKong.exe" ] && [ -f "$T/f/x" ]'
rm "$D/installed-files.txt"; uninstall "$D"; rc=$?
check "missing list refused" '[ $rc = 1 ] && [ -f "$D/DonkeyKong.exe" ] && [ -f "$D/Uninstall.exe" ]'

# 4. The wizard: Install, then Finish closes it; an empty ROM field brings up the message box.
D=$T/g/DK; mono "$B/Setup.exe" /testmode "/dir=$D" "/rom=$B/dkong.zip" "/log=$T/g.log" & pid=$!
click
check "wizard installs" 'until_true "grep -q SUCCESS \"$T/g.log\" 2>/dev/null" && [ -f "$D/DonkeyKong.exe" ] && listed "$D" Uninstall.exe'
click
check "Finish closes the wizard" 'until_true "! kill -0 $pid 2>/dev/null"'
mono "$B/Setup.exe" /testmode "/dir=$T/h/DK" & pid=$!
click
check "empty ROM shows the Setup box" 'until_true "[ -n \"\$(window ^Setup$)\" ]" && kill -0 $pid && [ ! -e "$T/h" ]'
kill $pid 2>/dev/null

# 5. The render writes a PNG of at least the form's client size (Mono draws it blank).
mono "$B/Setup.exe" "/render=$T/w.png"; rc=$?
size=($(od -An -tu1 -j16 -N8 "$T/w.png" 2>/dev/null))
check "render writes a PNG" '[ $rc = 0 ] && [ "$(head -c 4 "$T/w.png" | tail -c 3)" = PNG ] && [ $((size[2]*256+size[3])) -ge 700 ] && [ $((size[6]*256+size[7])) -ge 390 ]'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
