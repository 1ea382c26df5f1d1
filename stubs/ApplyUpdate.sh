#!/bin/sh
# Stand-in for the device's update tool (ApplyUpdate.exe): -stage "<file>" records a file to apply, -commit applies
# what is staged and clears the record.
staged="$(dirname "$0")/staged.txt"
case "$1" in
  -stage)
    [ -f "$2" ] || { echo "ApplyUpdate: $2 not found"; exit 2; }
    echo "$2" >> "$staged"
    echo "Staged $(basename "$2")";;
  -commit)
    [ -s "$staged" ] || { echo "ApplyUpdate: nothing staged"; exit 3; }
    while read -r file; do echo "Applied $(basename "$file")"; done < "$staged"
    rm "$staged";;
  *) echo "usage: ApplyUpdate -stage <file> | -commit"; exit 1;;
esac
