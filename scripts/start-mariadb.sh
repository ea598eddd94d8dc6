#!/usr/bin/env bash
# Installs MariaDB when it is missing, starts it without systemd and creates the test user.
# Safe to run twice.
set -e
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    (mysqld_safe --user=mysql >/dev/null 2>&1 &)
    for _ in $(seq 1 60); do
        mariadb-admin ping >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb-admin ping >/dev/null

mariadb <<'SQL'
CREATE USER IF NOT EXISTS 'messaging'@'localhost' IDENTIFIED BY 'messaging';
CREATE USER IF NOT EXISTS 'messaging'@'127.0.0.1' IDENTIFIED BY 'messaging';
GRANT ALL PRIVILEGES ON *.* TO 'messaging'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'messaging'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
echo "MariaDB is up; user messaging/messaging ready."
