#!/bin/sh
# Stand-in for SumatraPDF.exe, the PDF printing program that the helper calls on Windows.
# Called as TryPrint calls it: -print-to "PRINTER" -silent "FILE". It hands FILE to that
# CUPS queue with lp and exits with lp's exit code, so a queue that CUPS refuses fails.
[ "$1" = "-print-to" ] && [ "$3" = "-silent" ] || exit 2
exec lp -d "$2" "$4"
