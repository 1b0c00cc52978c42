using System.Runtime.InteropServices;

// Native structs of the tunnel; Module and CommandManager reach their fields by offset.

// A command as the tunnel sees it: +0 name (64 bytes), +64 option, +68 error code,
// +72 out argument vector, +92 in argument vector, +112 mouse X, +116 Y, +120 Flags
[StructLayout(LayoutKind.Sequential, Size = 124)]
public struct IcCommand
{
}

// One argument: +0 value pointer, +4 type code, +8 array flag, +12 count
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct DataStruct
{
}

// Vector of DataStruct pointers: +4 block size, +8 capacity in elements, +12 start, +16 end
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct ArgumentVector
{
}
