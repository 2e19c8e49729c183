#!/bin/sh
# Runs a command with the stand-ins of stubs/: ffmpeg.exe, soffice.exe and pandoc.exe first in PATH,
# and the Arial stand-in as the fontconfig file.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here/bin:$PATH"
export FONTCONFIG_FILE="$here/fonts.conf"
exec "$@"
