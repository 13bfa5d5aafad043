# Sourced by the RDS program stand-ins in this folder. Reads /server:NAME and a session ID from the
# arguments, and checks that NAME has a folder under STUB_FARM (its sessions file holds one line a
# session: ID|USERNAME|SESSIONNAME|STATE|IDLE|LOGON).
for arg in "$@"; do
    case "$arg" in
        /server:*) server=${arg#/server:} ;;
        [0-9]*)    id=$arg ;;
    esac
done
dir="$STUB_FARM/$server"
sessions="$dir/sessions"
if [ -z "$STUB_FARM" ] || [ -z "$server" ] || [ ! -d "$dir" ]; then
    echo "Error 0x000006BA: the RPC server $server is unavailable." >&2
    exit 1
fi
touch "$sessions"
require_session() {
    if ! cut -d'|' -f1 "$sessions" | grep -qx "$id"; then
        echo "Error 0x00000005: session ID $id not found on $server." >&2
        exit 1
    fi
}
