#!/bin/bash
# Inicia o NorsaRix nesta máquina com os substitutos de stubs/: o painel de teste (com a conferência
# de internet), as impressoras de exemplo e, sem tela, um Xvfb em :99. Roda como root (preparar.sh).
# A entrada e a saída do terminal são o lado da página do WebView2 substituto.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
bash "$raiz/stubs/preparar.sh"
dotnet build "$raiz/src" -nologo -v q >&2
dotnet build "$raiz/stubs/Painel" -nologo -v q >&2
eval "$(bash "$raiz/stubs/spooler/exemplo.sh" "${EXEMPLO:-/tmp/norsarix-exemplo}")"
export NORSARIX_TESTE_URL=https://staging.painel.test:5443
if ! curl -sf --cacert "$raiz/stubs/Painel/cert/painel.pem" "$NORSARIX_TESTE_URL/health" >/dev/null; then
  PAINEL_FORA=1 nohup dotnet "$raiz/stubs/Painel/bin/Debug/net10.0/Painel.dll" >/tmp/painel.log 2>&1 &
  for _ in $(seq 60); do curl -sf --cacert "$raiz/stubs/Painel/cert/painel.pem" "$NORSARIX_TESTE_URL/health" >/dev/null && break; sleep 0.5; done
fi
if [ -z "$DISPLAY" ]; then
  pgrep -f 'Xvfb :99' >/dev/null || { Xvfb :99 -screen 0 1366x800x24 >/dev/null 2>&1 & sleep 1; }
  export DISPLAY=:99
fi
exec mono "$raiz/src/bin/Debug/net48/RenvoNor.exe" "$@"
