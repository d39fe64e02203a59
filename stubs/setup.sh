#!/bin/sh
# Sets up, on Debian under Mono, the stand-ins for what a Windows desktop gives the helper:
# - printers: CUPS (cupsd, started here when it is not running) with the queue PDF from
#   printer-driver-cups-pdf; what it prints lands as a PDF file in the printing user's ~/PDF.
# - SumatraPDF.exe: SumatraPDF.sh beside this file, put next to the built exe (the folder given
#   as the first argument), where SetupSumatraPDF looks for it.
# - the registry's Run key HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run, which Windows
#   always has: created in Mono's registry under $HOME.
set -e
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
    cupsd
    for i in 1 2 3 4 5 6 7 8 9 10; do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 1; done
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd 2>/dev/null
cp "$(dirname "$0")/SumatraPDF.sh" "$1/SumatraPDF.exe"
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
