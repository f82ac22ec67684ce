#!/usr/bin/env bash
# Makes sample.msi: the tables in this folder and its two files in an embedded MSZIP cabinet.
set -euo pipefail
cd "$(dirname "$0")"
rm -f sample.msi Data1.cab
gcab -c -n -z Data1.cab f_inf f_sys
msibuild sample.msi -i Property.idt Directory.idt Component.idt File.idt Media.idt Driver.idt -a Data1.cab Data1.cab
rm Data1.cab
echo "$(pwd)/sample.msi"
