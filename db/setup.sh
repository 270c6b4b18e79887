#!/usr/bin/env bash
# Installs what is missing (mariadb-server, mono-devel), starts MariaDB when it is not running,
# creates the database pqrs and its user pqrs, and loads db/schema.sql afresh.
set -e
cd "$(dirname "$0")"
missing=""
command -v mono >/dev/null || missing="$missing mono-devel"
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
fi
mysql -e "CREATE DATABASE IF NOT EXISTS pqrs; CREATE USER IF NOT EXISTS 'pqrs'@'localhost' IDENTIFIED BY 'pqrs'; GRANT ALL ON pqrs.* TO 'pqrs'@'localhost';"
mysql pqrs < schema.sql
