#!/usr/bin/env bash
# Stand-in for a Windows machine's folders, so that the library's callers run under Mono.
# Under a root folder (WINDOWS_ROOT, default .windows in the repo, git-ignored) it lays out
# C:/Users/User/AppData/Roaming and C:/Users/User/Desktop, links the exe's folder as
# "C:/Program Files\<exe name>" (one Linux name that holds a backslash, as GetAppDataDir needs),
# points HOME and XDG_CONFIG_HOME at the layout, and runs the exe from the link with mono.
# Usage: stubs/windows-folders.sh EXE [ARGS...]
set -eu
exe=$(readlink -f "$1")
shift
root=${WINDOWS_ROOT:-$(dirname "$(readlink -f "$0")")/../.windows}
mkdir -p "$root"
root=$(cd "$root" && pwd)
user="$root/C:/Users/User"
mkdir -p "$user/AppData/Roaming" "$user/Desktop"
link="$root/C:/Program Files\\$(basename "$exe" .exe)"
ln -sfn "$(dirname "$exe")" "$link"
export HOME="$user" XDG_CONFIG_HOME="$user/AppData/Roaming"
exec mono "$link/$(basename "$exe")" "$@"
