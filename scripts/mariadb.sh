#!/usr/bin/env bash
# Installs and starts MariaDB (stand-in for SQL Server) with a login sugar / sugar-pass that may create databases.
set -euo pipefail
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb start
mariadb -e "CREATE USER IF NOT EXISTS 'sugar'@'%' IDENTIFIED BY 'sugar-pass'; GRANT ALL PRIVILEGES ON *.* TO 'sugar'@'%';"
