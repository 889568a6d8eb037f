// Stand-in for the launcher, another program that is not in this repository: the setup packs it as
// its payload so that an install has an AtomLauncher.exe to check, register and start.
System.Console.WriteLine($"AtomLauncher started: {string.Join(" ", args)}");
