#!/usr/bin/env bash
# Sets up what the SMO stand-in in stubs/ needs: Mono (mono-devel) to run net48, a running
# PostgreSQL server, and a superuser role for the OS user, so that Windows authentication
# (PostgreSQL's peer authentication over the local socket) connects. Safe to run again.
set -e
if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel
fi
service postgresql start
user=$(id -un)
if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '$user'\"")" ]; then
    su postgres -c "createuser --superuser $user"
fi
