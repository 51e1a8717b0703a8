#!/usr/bin/env bash
# Builds and runs the tests against the stand-in MongoDB server of stubs/mongo, started here.
set -euo pipefail
cd "$(dirname "$0")"
port="${MONGO_PORT:-27017}"
(cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.js "$port" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 1 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done
mongo__connection_string="mongodb://127.0.0.1:$port" dotnet test Norrabex.Mongo.slnx
