#!/bin/bash
# Compila tudo, prepara a máquina (preparar.sh, como root), sobe um painel de teste próprio na porta
# 5444 (sem a conferência de internet: os testes veem "sem internet") e roda os testes sob Xvfb.
set -o pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
bash "$raiz/stubs/preparar.sh" || exit 1
dotnet build "$raiz/stubs/Painel" -nologo -v q || exit 1
export NORSARIX_TESTE_URL=https://staging.painel.test:5444
PAINEL_PORTA=5444 dotnet "$raiz/stubs/Painel/bin/Debug/net10.0/Painel.dll" >/tmp/painel-testes.log 2>&1 &
painel=$!
trap 'kill $painel' EXIT
for _ in $(seq 60); do curl -sf --cacert "$raiz/stubs/Painel/cert/painel.pem" "$NORSARIX_TESTE_URL/health" >/dev/null && break; sleep 0.5; done
xvfb-run -a -s "-screen 0 1366x800x24" dotnet test "$raiz/tests/RenvoNor.Tests" -nologo "$@" | tee /tmp/testes.log
rc=$?
linha=$(grep -E '^(Passed|Failed)!' /tmp/testes.log | tail -1)
echo "$(echo "$linha" | grep -oP 'Passed:\s*\K\d+' || echo 0) passed, $(echo "$linha" | grep -oP 'Failed:\s*\K\d+' || echo 0) failed"
exit $rc
