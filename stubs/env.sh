# Sourced by the README's commands: gets the stand-ins ready and points the collector at them.
#   STUB_LDAP_SERVER  the directory stand-in (stubs/ldap), started here if it isn't running
#   STUB_FARM         the RDS servers' folders, set by the caller (stubs/start: a copy of stubs/farm)
#   PATH              stubs/bin first: quser, msg.exe, tsdiscon.exe, rwinsta.exe, powershell.exe
#   LD_LIBRARY_PATH   the wtsapi32 stand-in, built here with gcc
#   NTLM_USER_FILE    the users that the sign-in stand-in (gss-ntlmssp) knows
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export STUB_LDAP_SERVER=${STUB_LDAP_SERVER:-127.0.0.1:3890}
export PATH=$stubs/bin:$PATH
export LD_LIBRARY_PATH=$stubs/wtsapi32/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export NTLM_USER_FILE=${NTLM_USER_FILE:-$stubs/ntlm-users}
mkdir -p "$stubs/wtsapi32/out"
gcc -shared -fPIC -O2 -o "$stubs/wtsapi32/out/wtsapi32.dll.so" "$stubs/wtsapi32/wtsapi32.c"
[ -x "$stubs/.tools/pwsh" ] ||
    dotnet tool install PowerShell --version 7.6.10 --tool-path "$stubs/.tools" >/dev/null
"$stubs/ldap/start"
