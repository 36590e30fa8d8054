#!/bin/bash
# Тестовые данные: УЦ, сертификаты пользователей, СОС с номером, список приостановленных (СПС),
# контейнер Container.ccn (PKCS#8 PEM, зашифрованный паролем). Аргументы: каталог, пароль контейнера.
set -e
cd "$1"; PASS="$2"
ca() { # каталог УЦ: ключ, самоподписанный сертификат, база выпуска
  mkdir -p "$1"; printf '[ca]\ndefault_ca=d\n[d]\ndir=%s\ndatabase=$dir/index.txt\nnew_certs_dir=$dir\nserial=$dir/serial\ncrlnumber=$dir/crlnumber\ndefault_md=sha256\npolicy=p\ndefault_days=365\ndefault_crl_days=30\nunique_subject=no\n[p]\ncommonName=supplied\n' "$PWD/$1" > "$1/ca.cnf"
  touch "$1/index.txt"; echo "$3" > "$1/serial"; echo 07 > "$1/crlnumber"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$1/ca.key" -subj "/CN=$2" -days 3650 -out "$1/ca.pem" 2>/dev/null
  openssl x509 -in "$1/ca.pem" -outform DER -out "$1/ca.der"
}
issue() { # выпуск сертификата: УЦ, имя файла, CN, доп. параметры openssl ca
  local c=$1 n=$2 cn=$3; shift 3
  openssl req -utf8 -new -newkey rsa:2048 -nodes -keyout "$n.key" -subj "/CN=$cn/O=Melnotro" -out "$n.csr" 2>/dev/null
  openssl ca -batch -config "$c/ca.cnf" -cert "$c/ca.pem" -keyfile "$c/ca.key" -in "$n.csr" -out "$n.pem" -notext "$@" 2>/dev/null
  openssl x509 -in "$n.pem" -outform DER -out "$n.der"
}
ca ca "Test CA" 1000
ca other "Other CA" 5000
cp -r ca hold
issue ca user "Иванов Иван"
issue ca revoked "Revoked User"
issue ca expired "Expired User" -startdate 20200101000000Z -enddate 20210101000000Z
issue other alien "Alien User"
# СПС: тот же УЦ, в списке - сертификат пользователя user (приостановлен)
sed -i "s#$PWD/ca#$PWD/hold#" hold/ca.cnf
cp ca/index.txt hold/index.txt
openssl ca -config ca/ca.cnf -cert ca/ca.pem -keyfile ca/ca.key -revoke revoked.pem 2>/dev/null
openssl ca -gencrl -config ca/ca.cnf -cert ca/ca.pem -keyfile ca/ca.key -out crl.pem 2>/dev/null
openssl crl -in crl.pem -outform DER -out crl.der
openssl ca -config hold/ca.cnf -cert ca/ca.pem -keyfile ca/ca.key -revoke user.pem -crl_reason certificateHold 2>/dev/null
openssl ca -gencrl -config hold/ca.cnf -cert ca/ca.pem -keyfile ca/ca.key -out rsc.pem 2>/dev/null
openssl crl -in rsc.pem -outform DER -out rsc.der
for n in user alien; do
  openssl pkcs8 -topk8 -v2 aes-256-cbc -in $n.key -passout "pass:$PASS" -out $n.ccn
done
mkdir -p Schemas
