#!/bin/bash
# POS Kasa testleri: kurulum, acilista yazici, yazdirma, kasa ekrani (once .ci/run ile derlenmis olmali)
root=$(cd "$(dirname "$0")/.." && pwd)
export HOME=$(mktemp -d)
. "$root/stubs/env"
exe="$root/src/PosKasa/bin/Debug/net48/PosKasa.exe"
inst="$HOME/.local/share/POS Kasa"
url=http://127.0.0.1:9247
passed=0; failed=0

check()
{
    if "${@:2}"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi
}

# bu testin baslattigi ajan surecleri (komut satirinda bu HOME var)
agents() { pgrep -f "^powershell.exe .*$HOME/.*print-agent.ps1"; }
stop() { kill "$@" 2>/dev/null; for i in $(seq 50); do kill -0 "$@" 2>/dev/null || return 0; sleep 0.1; done; }
trap 'stop $(pgrep -f "$HOME/") $xvfb 2>/dev/null; rm -rf "$HOME"' EXIT

# ajan cevabinda $1 gorunene kadar bekle (en cok 15 sn)
answers()
{
    for i in $(seq 75); do curl -s "$url/" | grep -qF "$1" && return 0; sleep 0.2; done
    return 1
}

# 1. kurulum: exe kopyalanir, print-agent.ps1 gomulu kaynaktan BOM ile yazilir
mono "$exe" > "$HOME/install.log" 2>&1
check "kurulum: PosKasa.exe kopyalandi" cmp -s "$exe" "$inst/PosKasa.exe"
check "kurulum: print-agent.ps1 yazildi" cmp -s <(printf '\xef\xbb\xbf'; cat "$root/src/PosKasa/print-agent.ps1") "$inst/print-agent.ps1"

# 2. acilista yazici: /agent v6 ajani baslatir, ikinci /agent yeni surec acmaz
mono "$inst/PosKasa.exe" /agent > /dev/null 2>&1
check "/agent: ajan v6 cevap veriyor" answers '"v":6'
check "ajan CORS basligi veriyor" eval 'curl -si "$url/" | grep -q "^Access-Control-Allow-Origin: \*"'
mono "$inst/PosKasa.exe" /agent > /dev/null 2>&1
sleep 1
check "ikinci /agent: tek ajan sureci" [ "$(agents | wc -l)" = 1 ]

# eski surum (v5) calisirken /agent onu durdurup v6 baslatir
stop $(agents)
mkdir "$HOME/old"
sed 's/"v":6/"v":5/' "$root/src/PosKasa/print-agent.ps1" > "$HOME/old/print-agent.ps1"
powershell.exe -NoProfile -File "$HOME/old/print-agent.ps1" > /dev/null 2>&1 &
old=$!; disown
answers '"v":5'
mono "$inst/PosKasa.exe" /agent > /dev/null 2>&1
check "/agent: eski ajan durduruldu" eval '! kill -0 $old 2>/dev/null'
check "/agent: yerine v6 geldi" answers '"v":6'

# 3. yazdirma: Turkce fis yaziciya aynen gider; bos govde 400, yazici dokunulmaz
receipt=$'POS KASA FİŞ\nŞeker 2 x 10,00 TL ğüıçö'
check "fis: cevap ok" eval 'curl -s --data-binary "$receipt" "$url/print" | grep -qF "{\"ok\":true}"'
check "fis: yaziciya aynen gitti" [ "$(cat "$PRINTER_FILE")" = "$receipt" ]
check "bos fis: 400" [ "$(curl -s -o /dev/null -w '%{http_code}' -X POST --data-binary ' ' "$url/print")" = 400 ]
check "bos fis: yazici ayni" [ "$(cat "$PRINTER_FILE")" = "$receipt" ]
check "bilinmeyen yol: 404" [ "$(curl -s -o /dev/null -w '%{http_code}' "$url/yok")" = 404 ]

# 4. kasa ekrani: ajani baslatir, Edge --app penceresi POS simgesiyle tam ekran acilir
stop $(agents)
d=50; while [ -e /tmp/.X11-unix/X$d ] || [ -e /tmp/.X$d-lock ]; do d=$((d + 1)); done
Xvfb :$d -screen 0 1024x768x24 > /dev/null 2>&1 &
xvfb=$!; disown
export DISPLAY=:$d
for i in $(seq 50); do xdpyinfo > /dev/null 2>&1 && break; sleep 0.1; done
mono "$inst/PosKasa.exe" > "$HOME/kasa.log" 2>&1
edge=$(pgrep -f "^msedge.exe .*--kiosk-printing .*--user-data-dir=$HOME/[^ ]*PosKasaEdge --app=https://kasa.isletme.example/")
check "kasa: Edge uygulama penceresi acik" [ -n "$edge" ]
win=$(for w in $(xwininfo -root -children | awk '/^ +0x/ {print $1}'); do
    xprop -id $w _NET_WM_PID | grep -q " = $edge\$" && xwininfo -id $w | grep -q IsViewable && echo $w; done)
check "kasa: pencere POS simgesini aldi" eval '[ -n "$win" ] && xprop -id "$win" WM_SETICON_BIG | grep -qF "= \"$inst/PosKasa.exe\""'
check "kasa: pencere ekrani kapliyor" eval '[ -n "$win" ] && xwininfo -id "$win" | grep -q -- "-geometry 1024x768+0+0"'
check "kasa: ajan v6 cevap veriyor" answers '"v":6'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
