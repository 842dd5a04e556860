#!/usr/bin/env bash
# Stand-in for installing IIS 7.5 with ASP.NET 4 on this machine; run it from the folder to publish.
# It writes the IIS version to the registry (InetStp.cs) and places the stand-in aspnet_regiis where
# IisConfig.RegisterScriptMaps starts it: under Mono the Windows folder is "", so the path is
# "Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe" in the current folder. Mono checks that
# this name, backslashes and all, is executable, then runs it with the backslashes made slashes.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
csharp "$here/InetStp.cs" </dev/null
install -D -m 755 "$here/AspnetRegiis/bin/Debug/net48/aspnet_regiis.exe" Microsoft.NET/Framework64/v4.0.30319/aspnet_regiis.exe
ln -sf Microsoft.NET/Framework64/v4.0.30319/aspnet_regiis.exe 'Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe'
