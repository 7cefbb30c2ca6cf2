#!/usr/bin/env bash
# Not a stand-in: starts the real CUPS from Debian (package cups) and adds the queue "folio-file",
# which writes every job it prints to /tmp/folio-print/out.prn, so printing can be tried and tested
# on a machine without a printer.
set -eu
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' | $SUDO tee -a /etc/cups/cups-files.conf >/dev/null
pgrep -x cupsd >/dev/null || $SUDO cupsd
for _ in $(seq 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
mkdir -p /tmp/folio-print && chmod 777 /tmp/folio-print
$SUDO lpadmin -p folio-file -E -v file:/tmp/folio-print/out.prn -m lsb/usr/cupsfilters/Generic-PDF_Printer-PDF.ppd 2>/dev/null
