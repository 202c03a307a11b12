#!/bin/bash
# Exemplo para os substitutos do spooler: as impressoras do Windows (pastas), a porta COM7 (arquivo)
# e, no registro do Mono, o pareamento Bluetooth da MPT-II nessa porta. Uso: exemplo.sh <pasta>
set -e
p=$(realpath -m "${1:?uso: exemplo.sh <pasta>}")
i=$p/impressoras r=$p/registro/LocalMachine end=0012f3a1b2c4
mkdir -p "$i/POS-80 Termica" "$i/Escritorio" "$p/portas"
echo "Generic / Text Only" > "$i/POS-80 Termica/driver"
echo USB001 > "$i/POS-80 Termica/porta"
echo "HP LaserJet" > "$i/Escritorio/driver"
echo IP_10.0.0.5 > "$i/Escritorio/porta"
touch "$i/Escritorio/padrao" "$p/portas/COM7"
# O Mono guarda cada chave numa pasta de nome em minúsculas, com os valores em values.xml.
chave() { mkdir -p "$r/$1"; printf '<values>\n%s\n</values>\n' "$2" > "$r/$1/values.xml"; }
chave "system/currentcontrolset/enum/bthenum/{00001101-0000-1000-8000-00805f9b34fb}_localmfg&0002/8&1c2d3e4f&0&${end}_c00000000/device parameters" \
	'<value name="PortName" type="string">COM7</value>'
chave hardware/devicemap/serialcomm '<value name="\Device\BthModem0" type="string">COM7</value>'
chave system/currentcontrolset/services/bthport/parameters/devices/$end \
	"<value name=\"Name\" type=\"bytearray\">$(printf 'MPT-II\0\0' | base64)</value>"
echo "export IMPRESSORAS_DIR='$i'"
echo "export PORTAS_COM_DIR='$p/portas'"
echo "export MONO_REGISTRY_PATH='$p/registro'"
