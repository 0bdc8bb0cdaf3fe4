#!/usr/bin/env bash
# Builds both programs into build/, with the two stand-ins in stubs/ that the launcher embeds.
set -eu
cd "$(dirname "$0")"
mkdir -p build
mcs -out:build/LittleCat.exe stubs/LittleCat.cs
mcs -out:build/7zr.exe stubs/7zr.cs
# 7zr runs inside build/ so that LittleCat.exe lies at the archive's root; `7zr a` adds to an
# archive that exists, so the old one goes first.
rm -f build/payload.7z
(cd build && 7zr a payload.7z LittleCat.exe >/dev/null)
mcs -out:build/PrivacyHotkey.exe -r:System.Windows.Forms 002_part/src/PrivacyHotkey.cs
mcs -out:build/DesktopLauncher.exe -target:winexe -r:System.Windows.Forms \
    -resource:build/payload.7z,payload -resource:build/7zr.exe,7zr 001_part/src/DesktopLauncher.cs
