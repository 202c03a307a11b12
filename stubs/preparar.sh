#!/bin/bash
# Prepara esta máquina para o painel de teste (substitui o DNS e o certificado reais do painel):
# nomes em /etc/hosts, certificado próprio em Painel/cert e confiado pelo Mono (cert-sync).
# O O= único faz cada certificado novo ter outro nome no repositório do Mono (que não troca um que já tem).
set -e
cd "$(dirname "$0")/Painel"
grep -q 'staging.painel.test' /etc/hosts || echo '127.0.0.1 staging.painel.test www.gstatic.cn' >> /etc/hosts
mkdir -p cert
[ -f cert/painel.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=staging.painel.test/O=teste-$(date +%s%N)" \
  -addext 'subjectAltName=DNS:staging.painel.test,DNS:www.gstatic.cn' -keyout cert/painel.key -out cert/painel.pem 2>/dev/null
# cert-sync troca o repositório pelo pacote que recebe: vai o do sistema mais o nosso.
cat /etc/ssl/certs/ca-certificates.crt cert/painel.pem > cert/confiar.pem
cert-sync --quiet cert/confiar.pem
