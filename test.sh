#!/usr/bin/env bash
# Builds both programs and runs their tests; ends with "N passed, N failed" and fails when any did.
set -u
cd "$(dirname "$0")"
# The launcher's message box needs an X display.
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a "$0" "$@"
./build.sh || exit 1
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0
check() {
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}
id=$(sed -n 's/.*BuildId { public const string Value = "\(.*\)".*/\1/p' 001_part/src/DesktopLauncher.cs)
# Each launcher run gets a new empty XDG_DATA_HOME, Mono's LocalApplicationData.
fresh() { data=$(mktemp -d -p "$tmp"); versions=$data/LittleCatCompanion/versions; }
launch() { XDG_DATA_HOME=$data timeout 60 mono build/DesktopLauncher.exe >>"$data/out" 2>&1; }
# The launcher returns before LittleCat prints its line, so this waits for the Nth such line.
started() {
    for _ in $(seq 40); do
        [ "$(grep -cxF "LittleCat started by $PWD/build/DesktopLauncher.exe" "$data/out")" -ge "$1" ] && return
        sleep 0.5
    done
    return 1
}

fresh
launch; rc=$?
check "first start exits 0 and unpacks LittleCat.exe" [ $rc = 0 -a -f "$versions/$id/LittleCat.exe" ]
check "first start starts LittleCat with the launcher's path" started 1
touch "$versions/$id/kept"
launch; rc=$?
check "second start exits 0 without unpacking again" [ $rc = 0 -a -f "$versions/$id/kept" ]
check "second start starts LittleCat again" started 2

fresh
mkdir -p "$versions/$id" && touch "$versions/$id/stale"
launch
old=$(ls "$versions" | grep -xE "$id-old-[0-9a-f]{32}")
check "a version folder without LittleCat.exe is set aside with its contents" \
    [ -n "$old" -a -f "$versions/$old/stale" -a -f "$versions/$id/LittleCat.exe" ]

# Two broken launchers: a payload that is not a 7z archive, and an archive without LittleCat.exe.
echo "not an archive" >"$tmp/bad.7z"
echo "no LittleCat here" >"$tmp/readme.txt"
(cd "$tmp" && 7zr a incomplete.7z readme.txt >/dev/null)
for payload in bad incomplete; do
    mcs -out:"$tmp/$payload.exe" -target:winexe -r:System.Windows.Forms \
        -resource:"$tmp/$payload.7z",payload -resource:build/7zr.exe,7zr 001_part/src/DesktopLauncher.cs
done
# Mono writes the box's title to _NET_WM_NAME. Once it is seen, Return is pressed each second
# until the launcher exits, since a first press can come before the box has the focus.
fails() {
    fresh
    LANG=$2 XDG_DATA_HOME=$data timeout 30 mono "$tmp/$1.exe" >"$data/out" 2>&1 &
    local pid=$! seen=no window
    while kill -0 $pid 2>/dev/null; do
        for window in $(xdotool search --name . 2>/dev/null); do
            xprop -id "$window" _NET_WM_NAME | grep -qxF "_NET_WM_NAME(UTF8_STRING) = \"$3\"" && seen=yes
        done
        [ $seen = no ] || xdotool key Return
        sleep 1
    done
    wait $pid; rc=$?
    check "$1 payload, $2: message box titled $3" [ $seen = yes ]
    check "$1 payload, $2: exits 1 and leaves versions/ empty" [ $rc = 1 -a -z "$(ls -A "$versions")" ]
}
fails bad en_US.UTF-8 "Xiaoma Desktop Companion"
fails incomplete zh_CN.UTF-8 "小玛桌面伴侣"
fails incomplete zh_TW.UTF-8 "小瑪桌面伴侶"

timeout 10 mono build/PrivacyHotkey.exe 1 2 >"$tmp/hotkey"
check "PrivacyHotkey exits 2 with two arguments" [ $? = 2 ]
sh -c : & gone=$!
wait $gone
timeout 10 mono build/PrivacyHotkey.exe $gone 2 65 >"$tmp/hotkey"
check "PrivacyHotkey exits 1 when the parent is not running" [ $? = 1 ]

echo "$passed passed, $failed failed"
[ $failed = 0 ]
