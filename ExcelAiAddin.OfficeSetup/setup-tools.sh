#!/usr/bin/env bash
# Installs the tools the setup program calls on a machine without Windows:
# the real PowerShell (NuGet tool package) under the Windows name powershell.exe,
# and makes the reg.exe and explorer.exe stand-ins (stubs/reg, stubs/opener) executable.
# Prints the folders to add to PATH, e.g.: export PATH="$(bash ExcelAiAddin.OfficeSetup/setup-tools.sh):$PATH"
set -euo pipefail
toolDir="${EXCELAI_TOOLS_DIR:-$HOME/.dotnet-tools-excelai}"
stubDir="$(cd "$(dirname "$0")/../stubs/reg" && pwd)"
if [ ! -x "$toolDir/pwsh" ]; then
    dotnet tool install PowerShell --version 7.6.10 --tool-path "$toolDir" >&2
fi
ln -sf "$toolDir/pwsh" "$toolDir/powershell.exe"
openerDir="$(cd "$(dirname "$0")/../stubs/opener" && pwd)"
chmod +x "$stubDir/reg.exe" "$openerDir/explorer.exe"
echo "$toolDir:$stubDir:$openerDir"
