#!/usr/bin/env bash
# 대역(stand-in): 스캔 프로그램 설치 묶음 — $PAI_STATE/scansoft/<종류>.zip (epson, naps2, canon, ftp).
# 서버 대역이 이 폴더의 묶음을 내준다. 묶음마다 Setup.exe(Setup.cs 를 mcs 로 빌드)와 bundle.txt.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${PAI_STATE:?}/scansoft
mkdir -p "$out/build"
mcs -nologo -out:"$out/build/Setup.exe" -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll "$here/Setup.cs"
mk() {  # 종류 product version silent [model]
    d=$out/build/$1
    rm -rf "$d" && mkdir -p "$d"
    cp "$out/build/Setup.exe" "$d/"
    printf 'product=%s\nversion=%s\nsilent=%s\n' "$2" "$3" "$4" >"$d/bundle.txt"
    [ -n "${5:-}" ] && printf 'model=%s\n' "$5" >>"$d/bundle.txt"
    rm -f "$out/$1.zip"
    (cd "$d" && python3 -m zipfile -c "$out/$1.zip" Setup.exe bundle.txt)
}
mk epson "EPSON/Epson Scan 2" 6.7.0.0 /SI "ES0152;WF-C5890 Series"
mk naps2 NAPS2 7.4.0 /VERYSILENT
mk canon "Canon/Scan Utility" 1.0.0 /S
mk ftp "solrilio FTP" 1.0.0 /S
