// Stand-in for IIS setup's registry step: writes the IIS version (7.5) to HKLM\SOFTWARE\Microsoft\InetStp,
// which Mono keeps in files. setup.sh runs it with Mono's C# shell.
Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", 7);
Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MinorVersion", 5);
