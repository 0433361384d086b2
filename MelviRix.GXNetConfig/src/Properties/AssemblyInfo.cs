using System.Runtime.CompilerServices;

// The search classes are internal; the GX search test drives GXComm against a fake unit.
[assembly: InternalsVisibleTo("Osci.Tests")]
