/*
 * Builds and manages the native memory behind command arguments. Each *_ARG method gets a 16-byte
 * DataStruct from @new and a separate value buffer from AllocateMemory. It then stores value
 * pointer, type tag, array flag and count. ReleaseArguments frees them in the same pairing.
 * PushBack, Insert, Erase and Reallocate keep an ArgumentVector of 4-byte pointer slots, whose
 * capacity grows and shrinks in whole blocks. ReceiveKernelCommand, WriteToFile and Translate only
 * forward the tunnel's calls to CommandManager.
 */
using System.Runtime.InteropServices;
using Commands;
internal partial class Module
{

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe uint strlen(sbyte* str);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void* AllocateMemory(uint size);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void FreeMemory(void* memory);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void* @new(uint size);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe char* wcscpy(char* target, char* source);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe uint wcslen(char* str);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void delete(void* memory);

    [DllImport("CTunnel.dll")]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe int ExchangePointer(void* pointer, uint slot, void* previous);

    /// <summary>
    /// A single bool gets tag 2 with array flag 0 and count 0, which ReadArgument reads back as a
    /// scalar.
    /// </summary>
    public unsafe static DataStruct* BOOL_ARG([MarshalAs(UnmanagedType.U1)] bool V)
    {
        DataStruct* arg = (DataStruct*)(Module.@new(16u));
        bool* value = (bool*)(Module.AllocateMemory(1u));

        *value = V;
        ((int*)arg)[0] = (int)value;
        ((int*)arg)[1] = 2;
        ((int*)arg)[2] = 0;
        ((int*)arg)[3] = 0;
        return arg;
    }

    public unsafe static DataStruct* STRING_ARG(sbyte* V)
    {
        DataStruct* arg = (DataStruct*)(Module.@new(16u));
        // strlen plus one makes room for the terminator, which the do-while copies before it
        // stops.
        sbyte* copy = (sbyte*)(Module.AllocateMemory(Module.strlen(V) + 1u));
        sbyte* source = V;
        sbyte* target = copy;
        sbyte current;
        do
        {
            current = *source;
            *target = current;
            source++;
            target++;
        }
        while (current != 0);
        ((int*)arg)[0] = (int)copy;
        ((int*)arg)[1] = 5;
        ((int*)arg)[2] = 0;
        ((int*)arg)[3] = 0;
        return arg;
    }

    public unsafe static DataStruct* LONG_ARG(int n, int* V)
    {
        DataStruct* arg = (DataStruct*)(Module.@new(16u));
        // Four bytes per int; the array flag is set even for n = 1.
        int* values = (int*)(Module.AllocateMemory((uint)(n * 4)));

        int* source = V;
        int* end = (int*)((byte*)V + n * 4);
        int* target = values;
        while (source != end)
        {
            *target = *source;
            source++;
            target++;
        }
        ((int*)arg)[0] = (int)values;
        ((int*)arg)[1] = 1;
        ((int*)arg)[2] = 1;
        ((int*)arg)[3] = n;
        return arg;
    }

    public unsafe static DataStruct* BOOL_ARG(int n, bool* V)
    {
        DataStruct* arg = (DataStruct*)(Module.@new(16u));
        // One byte per bool.
        bool* values = (bool*)(Module.AllocateMemory((uint)n));

        bool* source = V;
        bool* end = (bool*)((byte*)V + n);
        bool* target = values;
        while (source != end)
        {
            *target = *source;
            source++;
            target++;
        }
        ((int*)arg)[0] = (int)values;
        ((int*)arg)[1] = 2;
        ((int*)arg)[2] = 1;
        ((int*)arg)[3] = n;
        return arg;
    }

    public unsafe static DataStruct* DOUBLE_ARG(int n, double* V)
    {
        DataStruct* arg = (DataStruct*)(Module.@new(16u));
        double* values = (double*)(Module.AllocateMemory((uint)(n * 8)));

        double* source = V;
        double* end = (double*)((byte*)V + n * 8);
        double* target = values;
        while (source != end)
        {
            *target = *source;
            source++;
            target++;
        }
        ((int*)arg)[0] = (int)values;
        ((int*)arg)[1] = 3;
        ((int*)arg)[2] = 1;
        ((int*)arg)[3] = n;
        return arg;
    }

    public static unsafe void PushBack(ArgumentVector* vector, void** item)
    {
        // Inserting at the current end pointer appends one item.
        Insert(vector, (void**)(*(int*)((byte*)vector + 16)), 1, item);
    }

    /// <summary>
    /// Inserts count copies of *item at where. Reallocate may move the buffer, so the position is
    /// kept as an index; the tail moves up by count before end is moved on.
    /// </summary>
    public static unsafe void Insert(ArgumentVector* vector, void** where, int count, void** item)
    {
        // Example with block size 8 and 3 entries: index and size are both 3, and Reallocate(4)
        // keeps the one block. Nothing shifts, slot 3 gets the value, and end moves on by 4 bytes.
        byte* self = (byte*)vector;
        int start = *(int*)(self + 12);
        int index = 0;
        int size = 0;
        if (start != 0)
        {
            // Byte distances shifted right by 2 give slot counts; a null start means an empty
            // vector with both counts 0.
            index = ((int)where - start) >> 2;
            size = (*(int*)(self + 16) - start) >> 2;
        }
        // The item is read before Reallocate, which may free and replace the buffer.
        int value = (int)(*item);
        Reallocate(vector, size + count);
        int* first = (int*)(*(int*)(self + 12)) + index;
        int* last = (int*)(*(int*)(self + 16));
        // Walking down from the old end moves each entry before its slot can be overwritten.
        while (last != first)
        {
            last--;
            last[count] = *last;
        }
        for (int i = 0; i < count; i++)
        {
            first[i] = value;
        }
        *(int*)(self + 16) = *(int*)(self + 16) + count * 4;
    }

    public static unsafe void Erase(ArgumentVector* vector, void** first, void** last)
    {
        // Nothing happens unless last lies after first.
        int removed = ((int)last - (int)first) >> 2;
        if (removed > 0)
        {
            byte* self = (byte*)vector;
            int start = *(int*)(self + 12);
            int count;
            if (start == 0)
            {
                count = 0;
            }
            else
            {
                count = (*(int*)(self + 16) - start) >> 2;
            }
            int remaining = count - removed;
            int end = *(int*)(self + 16);
            int* source = (int*)last;
            int* target = (int*)first;
            // Entries after last move down over the removed range and keep their order.
            while ((int)source != end)
            {
                *target = *source;
                source++;
                target++;
            }
            *(int*)(self + 16) = *(int*)(self + 16) + removed * -4;
            // Once end has moved back, the count Reallocate reads matches remaining; at zero it
            // frees the buffer and nulls start and end.
            Reallocate(vector, remaining);
        }
    }

    /// <summary>
    /// Capacity in slots is at offset 8, and the block size at offset 4. Needed blocks are
    /// (newCount + 1) / blockSize + 1: with size 8, 1 to 6 entries need one block, 7 to 14 need
    /// two, and 0 needs none. A new buffer is made only when the block count changes.
    /// </summary>
    public static unsafe void Reallocate(ArgumentVector* vector, int newCount)
    {
        byte* self = (byte*)vector;
        int start = *(int*)(self + 12);
        int count;
        if (start == 0)
        {
            count = 0;
        }
        else
        {
            count = (*(int*)(self + 16) - start) >> 2;
        }
        int blockSize = *(int*)(self + 4);
        // The block size must be nonzero; Send sets 8 for both vectors before they are used.
        int currentBlocks = *(int*)(self + 8) / blockSize;
        int neededBlocks;
        if (newCount == 0)
        {
            neededBlocks = 0;
        }
        else
        {
            neededBlocks = (newCount + 1) / blockSize + 1;
        }
        if (neededBlocks != currentBlocks)
        {
            int* buffer = null;
            if (neededBlocks > 0)
            {
                buffer = (int*)(Module.AllocateMemory((uint)(blockSize * neededBlocks << 2)));
                int* source = (int*)(*(int*)(self + 12));
                if (source != null)
                {
                    int* end = (int*)((byte*)source + count * 4);
                    int* target = buffer;
                    while (source != end)
                    {
                        *target = *source;
                        source++;
                        target++;
                    }
                }
            }
            // The old buffer is freed only after its entries are copied, and end is rebuilt from
            // the saved count against the new buffer.
            Module.FreeMemory((void*)(*(int*)(self + 12)));
            *(int*)(self + 12) = (int)buffer;
            *(int*)(self + 16) = count * 4 + (int)buffer;
            *(int*)(self + 8) = *(int*)(self + 4) * neededBlocks;
        }
    }

    /// <summary>
    /// Only the in arguments at offset 92 are freed: each value buffer with FreeMemory and each
    /// DataStruct with delete, matching the *_ARG methods. Erasing the whole range then releases
    /// the vector's own buffer.
    /// </summary>
    public static unsafe void ReleaseArguments(IcCommand* command)
    {
        byte* self = (byte*)command;
        // Offsets 104 and 108 are the start and end pointers of the in vector at 92.
        int* current = (int*)(*(int*)(self + 104));
        while ((int)current != *(int*)(self + 108))
        {
            DataStruct* arg = (DataStruct*)(*current);
            Module.FreeMemory((void*)(*(int*)arg));
            Module.delete(arg);
            current++;
        }
        ArgumentVector* args = (ArgumentVector*)(self + 92);

        Erase(args, (void**)(*(int*)((byte*)args + 12)), (void**)(*(int*)((byte*)args + 16)));
    }

    /// <summary>
    /// The static constructor of CommandManager registers these three as the tunnel's entry points;
    /// the bools cross as one byte each.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool ReceiveKernelCommand(IcCommand* command, [MarshalAs(UnmanagedType.U1)]bool bClear)
    {
        return CommandManager.RecieveKernelCommand(command, bClear);
    }
    public static unsafe void WriteToFile(char* word)
    {
        CommandManager.WriteToFile(word);
    }
    public static unsafe void Translate(sbyte* key, char* word)
    {
        CommandManager.Translate(key, word);
    }
}
#region boxed definitions
/// <summary>
/// Each of these classes holds one value-type field in a class instance, so the value can be
/// changed through any reference to that instance.
/// </summary>
internal class __boxed_System_Boolean
{
    public bool Value;
}
internal class __boxed_System_Int32
{
    public int Value;
}
internal class __boxed_System_Double
{
    public double Value;
}
#endregion
