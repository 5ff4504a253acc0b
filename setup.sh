#!/usr/bin/env bash
# Installs and starts what DraroVik needs on a bare Debian 12 machine with the .NET SDK: Mono, Xvfb,
# CUPS with cups-pdf queues, PostgreSQL. Run as root; running it again changes nothing.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

apt-get update
apt-get install -y --no-install-recommends mono-devel libmono-system-windows-forms4.0-cil libgdiplus \
    xvfb xauth cups cups-client printer-driver-cups-pdf postgresql poppler-utils

# CUPS, with two cups-pdf queues for the runs and tests; the first is the default printer
if ! lpstat -r 2>/dev/null | grep -q "scheduler is running"; then /usr/sbin/cupsd; fi
for i in $(seq 30); do lpstat -r 2>/dev/null | grep -q "scheduler is running" && break; sleep 1; done
for queue in DraroVik_PDF DraroVik_PDF2; do
    lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
done
lpadmin -d DraroVik_PDF

# PostgreSQL, standing in for the SQL server, with a role for the SQL-driver runs (see README)
pg_lsclusters -h | grep -q online || pg_ctlcluster 15 main start
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
DO $$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'drarovik') THEN CREATE ROLE drarovik LOGIN CREATEDB; END IF;
END $$;
ALTER ROLE drarovik PASSWORD 'drarovik';
SQL

# The Java runtime check reads Mono's registry key LocalMachine Software\JavaSoft\Prefs, which a Java install writes on Windows
if command -v java >/dev/null 2>&1; then mkdir -p /etc/mono/registry/LocalMachine/software/javasoft/prefs; fi
