#!/usr/bin/env bash
# Yerel çalıştırma: stand-in'leri (SQL Server, TCMB bülten sitesi, SMTP) ve programı başlatır;
# program kapanınca stand-in'leri durdurur. Kullanım (depo kökünden): stubs/calistir.sh
# Portlar ortamdan değiştirilebilir: SQL_PORT, TCMB_PORT, SMTP_PORT.
set -euo pipefail
KOK="$(cd "$(dirname "$0")/.." && pwd)"; cd "$KOK"
SQL_PORT=${SQL_PORT:-14333}; TCMB_PORT=${TCMB_PORT:-8089}; SMTP_PORT=${SMTP_PORT:-2525}
PAROLA='Tcmb.Kur1'; PEM="$KOK/sqlserver-data/tcmb-ca.pem"   # sqlserver-data/ git'e girmez

for p in stubs/SqlServer stubs/Tcmb 006_TcmbKurApp; do dotnet build "$p" -nologo -v q; done
# SMTP: Debian'ın python3-aiosmtpd paketi (sistem python'u; PATH'teki başka bir python değil).
S=$([ "$(id -u)" = 0 ] || echo sudo)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || { $S apt-get update -qq && $S apt-get install -y -qq python3-aiosmtpd; }

PIDLER=()
temizle() { kill "${PIDLER[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap temizle EXIT; trap 'exit 130' INT TERM
bekle() { until (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; do sleep 0.3; done; }

mkdir -p sqlserver-data; rm -f "$PEM"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port "$SQL_PORT" --user sa --password "$PAROLA" \
    --data sqlserver-data --load LOGO_DB=stubs/SqlServer/logo-ornek.sql & PIDLER+=($!)
dotnet stubs/Tcmb/bin/Debug/net10.0/TcmbStub.dll --port "$TCMB_PORT" --pem "$PEM" & PIDLER+=($!)
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" & PIDLER+=($!)
bekle "$SQL_PORT"; bekle "$TCMB_PORT"; bekle "$SMTP_PORT"; until [ -s "$PEM" ]; do sleep 0.3; done

# Program derleme çıktısından çalışır (appsettings.Production.json çalışma klasöründen okunur).
cd 006_TcmbKurApp/bin/Debug/net10.0
SSL_CERT_FILE="$PEM" \
ConnectionStrings__TcmbKur="Server=127.0.0.1,$SQL_PORT;Database=TCMBKUR;User ID=sa;Password=$PAROLA;TrustServerCertificate=true" \
    dotnet TcmbKur.App.dll --urls http://127.0.0.1:5230
