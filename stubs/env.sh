# 여기서 쓰는 대역(stand-in)들의 주소 — tests/run.sh 와 start.sh 가 읽는다.
export PAI_SERVER=${PAI_SERVER:-http://127.0.0.1:5080}
export PAI_SCAN_PREFIXES=${PAI_SCAN_PREFIXES:-127.42.0}
export PAI_NO_UPDATE=${PAI_NO_UPDATE:-1}
export MONO_IOMAP=all
export PAI_STATE=${PAI_STATE:-/tmp/pai-state}
export PATH=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/printsys/bin:$PATH
export LD_LIBRARY_PATH=$PAI_STATE/winspool${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
