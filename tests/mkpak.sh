#!/usr/bin/env bash
# Makes a small test payload: mkpak.sh OUTDIR SRCDIR [PARTSIZE] writes OUTDIR/DMAIPro.pak.001, .002 … holding
# every file under SRCDIR, in the format Payload reads: "DMAIPAK 1", a "path<TAB>size" line a file, an empty line,
# then the files' bytes in the same order.
set -e
out=$1; src=$2; part=${3:-4096}
mkdir -p "$out"; rm -f "$out"/DMAIPro.pak.*
files=$(cd "$src" && find . -type f | sed 's|^\./||' | sort)
{
  echo "DMAIPAK 1"
  for f in $files; do printf '%s\t%s\n' "$f" "$(stat -c %s "$src/$f")"; done
  echo
  for f in $files; do cat "$src/$f"; done
} | (cd "$out" && split -b "$part" -d -a 3 --numeric-suffixes=1 - DMAIPro.pak.)
