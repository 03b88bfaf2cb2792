#!/bin/sh
# Starts the service here the way its users run it (--console), serving HTTPS on 127.0.0.1, after
# setting up what the service console (016) sets up on Windows: the settings file, the certificate
# in the store "GAMSoft", the database (Database/GAMDB.sql, applied when the file is new, then the
# installation's Identification and Clients rows) and the local registration file.
# GAM_RUN names the folder of the run (default ./gam-run), GAM_PORT the HTTPS port (default 5001).
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "${GAM_RUN:-gam-run}"
run=$(cd "${GAM_RUN:-gam-run}" && pwd)
port=${GAM_PORT:-5001}
domain=localhost
db="$run/GAMDB.db"

# Settings: %PROGRAMDATA%/OBLAVIK/GAM2/ServerSettings.json, with the keys 016 writes
export PROGRAMDATA="$run/ProgramData" LOCALAPPDATA="$run/LocalAppData"
mkdir -p "$PROGRAMDATA/OBLAVIK/GAM2" "$LOCALAPPDATA"
cat > "$PROGRAMDATA/OBLAVIK/GAM2/ServerSettings.json" <<EOF
{"GAMDBContext":"Data Source=$db","Urls":"https://127.0.0.1:$port","https_port":"$port","ServiceDomain":"$domain","SignIn":true,"LoginName":""}
EOF

# Certificate for ServiceDomain, the store's one certificate (the current user's store "GAMSoft")
if [ ! -f "$run/service.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=$domain" -addext "basicConstraints=critical,CA:FALSE" \
    -addext "subjectAltName=DNS:$domain,IP:127.0.0.1" -addext "keyUsage=critical,digitalSignature,keyEncipherment" \
    -addext "extendedKeyUsage=serverAuth" -keyout "$run/service.key" -out "$run/service.pem" 2>/dev/null
fi
thumb=$(openssl x509 -in "$run/service.pem" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')
store="$HOME/.dotnet/corefx/cryptography/x509stores/gamsoft"
mkdir -p "$store"
find "$store" -name '*.pfx' ! -name "$thumb.pfx" -delete
[ -f "$store/$thumb.pfx" ] || openssl pkcs12 -export -passout pass: -inkey "$run/service.key" -in "$run/service.pem" -out "$store/$thumb.pfx"

# Database: schema and lookup rows, then what 016 adds for the installation
registration=/usr/share/OBLAVIK/SoftwareManagement/GAM2_SERVICE.json
if [ ! -f "$db" ]; then
  service=$(tr a-f A-F < /proc/sys/kernel/random/uuid)
  user=$(tr a-f A-F < /proc/sys/kernel/random/uuid)
  sqlite3 -bail "$db" < "$here/Database/GAMDB.sql" >/dev/null
  sqlite3 -bail "$db" <<EOF
.parameter set @database "'$(tr a-f A-F < /proc/sys/kernel/random/uuid)'"
.parameter set @user "'$user'"
.parameter set @service "'$service'"
.parameter set @organisation "'${GAM_ORGANISATION:-Example Gas Monitoring}'"
.parameter set @os "'$(uname -sr)'"
.parameter set @device "'$(hostname)'"
INSERT INTO Identification (Id, CreatedByUserId, TimeCreated, ServiceId, OrganisationName, Address1, Address2, Address3,
  CountryISOCode, PostalCode, SupportPhone, SupportEmail, SupportName, IsRegistered)
VALUES (@database, @user, strftime('%Y-%m-%d %H:%M:%f', 'now'), @service, @organisation, '(not provided)', '(not provided)',
  '(not provided)', 826, '(not provided)', '(not provided)', 'support@example.com', 'Support', 0);
INSERT INTO Clients (InstallationId, ApplicationId, InstallTimeUtc, LastAccessedUtc, Os, DeviceName, ClientVersion, Status)
VALUES (@service, 'GAM2_SERVICE', strftime('%Y-%m-%d %H:%M:%f', 'now'), strftime('%Y-%m-%d %H:%M:%f', 'now'),
  @os, @device, '1.0.0', 0);
EOF
  echo "New database; its Identification: api/Server/Identification/$user"
  # Local registration, as 016 writes it (006 LocalRegistration: CommonApplicationData is /usr/share here)
  mkdir -p "$(dirname "$registration")"
  cat > "$registration" <<EOF
{"ApplicationId":"GAM2_SERVICE","InstallationId":"$service","ServiceInstallationId":"00000000-0000-0000-0000-000000000000","Version":"1.0.0","InstallTimeUTC":"$(date -u +%Y-%m-%dT%H:%M:%SZ)","ComputerInfo":{"OS":"$(uname -sr)","Version":null,"ComputerName":"$(hostname)"},"User":null,"Status":0}
EOF
fi

dll="$here/bin/Debug/net10.0/OBLAVIK.Melletor.GasAnalyserManager.Service.dll"
[ -f "$dll" ] || dotnet build "$here" -v q --nologo -clp:ErrorsOnly
echo "Service on https://127.0.0.1:$port (certificate $run/service.pem), database $db"
exec dotnet "$dll" --console
