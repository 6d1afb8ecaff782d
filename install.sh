#!/usr/bin/env bash
# Installs what the project needs on this machine (as root), skipping what is there: Mono with
# Windows Forms, Xvfb, python3 and gcc from Debian's packages, and PowerShell.
set -e
cd "$(dirname "$0")"
packages=()
for package in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth; do dpkg -s "$package" >/dev/null 2>&1 || packages+=("$package"); done
command -v python3 >/dev/null || packages+=(python3)
command -v gcc >/dev/null || packages+=(gcc)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${packages[@]}"
fi
# PowerShell for the stand-in Windows folder: NuGet's tool, in the checkout's .tools/.
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
