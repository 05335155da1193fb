#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where it is missing, starts it on 127.0.0.1,
# creates the users the service connects as, the central database (central.sql) and
# one lane database (lane.sql) for each name given: bash db/setup.sh lane1 lane2
# Run as root. Existing tables and rows are kept, so it can be run again.
set -euo pipefail
cd "$(dirname "$0")"
CENTRAL_DB=dorsania

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    service mariadb start >/dev/null 2>&1 || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for i in $(seq 1 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb-admin ping --silent

mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$CENTRAL_DB\`;
CREATE USER IF NOT EXISTS 'server_db_user'@'localhost' IDENTIFIED BY '<SERVER_DB_PASSWORD>';
CREATE USER IF NOT EXISTS 'server_db_user'@'127.0.0.1' IDENTIFIED BY '<SERVER_DB_PASSWORD>';
CREATE USER IF NOT EXISTS 'laneappuser'@'localhost' IDENTIFIED BY '<LANE_DB_PASSWORD>';
CREATE USER IF NOT EXISTS 'laneappuser'@'127.0.0.1' IDENTIFIED BY '<LANE_DB_PASSWORD>';
GRANT ALL PRIVILEGES ON \`$CENTRAL_DB\`.* TO 'server_db_user'@'localhost', 'server_db_user'@'127.0.0.1';
SQL
mariadb "$CENTRAL_DB" < central.sql

for lane in "$@"; do
    mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$lane\`;
GRANT ALL PRIVILEGES ON \`$lane\`.* TO 'laneappuser'@'localhost', 'laneappuser'@'127.0.0.1';
SQL
    mariadb "$lane" < lane.sql
done
echo "MariaDB is up: central database $CENTRAL_DB, lanes: ${*:-none}"
