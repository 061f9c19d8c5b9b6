#!/bin/bash
# Installs what is missing (setup.sh), builds the program and starts it under Mono, with the
# stand-ins from stubs/: site.py on 127.0.0.1:8811 (provider's site, update server, geo services)
# and its mirror on 127.0.0.1:8812, over a fresh copy of stubs/data in stubs/run/, and vpn-server
# (OpenVPN on 127.0.0.1:1194 UDP and TCP, the scramble front on 1195).
set -e
cd "$(dirname "$0")"
sh setup.sh
dotnet build OvpnKlient.csproj -nologo -v q
pids=""
if ! (exec 3<>/dev/tcp/127.0.0.1/8811) 2>/dev/null; then
    rm -rf stubs/run && mkdir -p stubs/run && cp -r stubs/data stubs/run/data
    for port in 8811 8812; do
        python3 stubs/site.py $port stubs/run/data 2>>stubs/run/site.log &
        pids="$pids $!"
    done
    bash stubs/vpn-server stubs/run/vpn stubs/run/data 1194 >stubs/run/vpn.log 2>&1 &
    pids="$pids $!"
fi
# Points the program at the stand-ins, leaving any value already set. Stopping other VPNs is off,
# since the local server is an openvpn process too.
python3 - "${XDG_CONFIG_HOME:-$HOME/.config}/OvpnKlient/settings.json" <<'PY'
import json, os, sys
f = sys.argv[1]
s = json.load(open(f, encoding="utf-8-sig")) if os.path.exists(f) else {}
site = "http://127.0.0.1:8811"
for k, v in (("site_url", site), ("update_url", site + "/api/update"), ("geo_ipwho", site + "/ipwho/"),
             ("geo_countryis", site + "/countryis/"), ("geo_ipapi", site + "/ipapi/"),
             ("stop_other_vpn", "false")):
    s.setdefault(k, v)
os.makedirs(os.path.dirname(f), exist_ok=True)
json.dump(s, open(f, "w", encoding="utf-8"))
PY
rc=0
bin/ovpn-client "$@" || rc=$?
[ -n "$pids" ] && kill $pids
exit $rc
