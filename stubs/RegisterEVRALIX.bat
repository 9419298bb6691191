#!/bin/sh
# Stand-in for the Windows COM registration of CalreNo.dll that the host's installation puts beside
# JalbeDex: there is no COM here, so it only records that it ran, in RegisterEVRALIX.log beside it.
cd "$(dirname "$0")" && echo "$(date '+%Y-%m-%d %H:%M:%S') RegisterEVRALIX CalreNo.dll" >> RegisterEVRALIX.log
