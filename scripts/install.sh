#!/bin/bash
# Installs from Debian what a new machine lacks: Mono, MariaDB, nginx and the FastCGI host.
set -e
need=()
command -v mono >/dev/null || need+=(mono-devel)
command -v mysqld >/dev/null || need+=(mariadb-server)
command -v nginx >/dev/null || need+=(nginx-light)
command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
