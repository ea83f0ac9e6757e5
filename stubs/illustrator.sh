#!/bin/sh
# Stand-in for Adobe Illustrator: builds stubs/Illustrator.c into
# /Program Files/Adobe/Adobe Illustrator (stand-in)/Support Files/Contents/Windows/Illustrator.exe,
# links "C:\Program Files\Adobe" to it in the current folder (where the installer runs from, as
# Mono reads that path there), starts it and prints its process id.
set -e
bin="/Program Files/Adobe/Adobe Illustrator (stand-in)/Support Files/Contents/Windows"
src="$(dirname "$0")/Illustrator.c"
mkdir -p "$bin"
[ "$bin/Illustrator.exe" -nt "$src" ] || cc -o "$bin/Illustrator.exe" "$src"
ln -sfn "/Program Files/Adobe" 'C:\Program Files\Adobe'
"$bin/Illustrator.exe" >/dev/null 2>&1 &
echo $!
