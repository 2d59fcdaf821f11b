#!/bin/bash
# The test command: installs what the tests need, builds, starts OpenSSH and the remote agent
# stand-in on 127.0.0.1 at free ports, and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ "$(id -u)" = 0 ]; then sudo=""; else sudo="sudo"; fi
$sudo apt-get update -qq
DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq openssh-server qtbase5-dev qt5-qmake rpm \
  libmono-corlib4.5-cil libmono-system4.0-cil cmake g++ make git openssl >/dev/null

dotnet build Ralnomex.sln -nologo -v:q
export PATH="$PWD/stubs:$PATH"
# The SSH build machine is this one, and its login shell keeps its own PATH: the Aurora build
# tools' stand-ins go where that PATH finds them.
for tool in sb2 rpmsign-external; do $sudo ln -sfn "$PWD/stubs/$tool" "/usr/local/bin/$tool"; done

work=$(mktemp -d)
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
ssh_port=$(free_port)
agent_port=$(free_port)

ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$work/client_key"
cp "$work/client_key.pub" "$work/authorized_keys"
cat > "$work/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $ssh_port
HostKey $work/host_key
AuthorizedKeysFile $work/authorized_keys
PasswordAuthentication no
KbdInteractiveAuthentication no
PermitRootLogin prohibit-password
StrictModes no
UsePAM no
PidFile $work/sshd.pid
Subsystem sftp internal-sftp
CONFIG
$sudo mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"
dotnet stubs/RemoteAgent/bin/Debug/net8.0/RemoteAgent.dll "$agent_port" > "$work/agent.log" 2>&1 &
agent=$!
trap 'kill $agent $(cat "$work/sshd.pid") 2>/dev/null || true' EXIT

cat > "$work/machines.json" <<SETTINGS
{
  "BuildMachine": [
    { "Name": "ssh", "Type": "RemoteSSH", "Host": "127.0.0.1:$ssh_port", "UserName": "$(id -un)",
      "Identity": "$work/client_key", "ProjectsPath": "$work/ssh" },
    { "Name": "agent", "Type": "RemoteRalnomex", "Host": "127.0.0.1:$agent_port", "ProjectsPath": "$work/agent" }
  ]
}
SETTINGS
export RALNOMEX_TEST_MACHINES="$work/machines.json"

for i in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$agent_port") 2>/dev/null && break; sleep 0.2; done
dotnet test Ralnomex.sln --no-build -nologo "$@"
