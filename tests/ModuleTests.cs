/*
 * Calls Module's vector routines on an ArgumentVector held on the stack, reading capacity, start
 * and end by offset. The tests check growth in whole blocks, reuse of a big enough buffer, release
 * at zero, and order after pushes and a middle erase.
 */
using Xunit;

// The vector rules behind argument packing; memory comes from the stand-in tunnel
public unsafe class ModuleTests
{
    private static ArgumentVector NewVector()
    {
        ArgumentVector vector = new ArgumentVector();
        *(int*)((byte*)&vector + 4) = 8;
        return vector;
    }

    private static int Field(ArgumentVector* vector, int offset) => *(int*)((byte*)vector + offset);

    private static int[] Items(ArgumentVector* vector)
    {
        // Each entry is a 4-byte pointer, so the byte span shifted right by 2 gives the count.
        int count = (Field(vector, 16) - Field(vector, 12)) >> 2;
        int[] items = new int[count];
        for (int i = 0; i < count; i++)
            items[i] = ((int*)Field(vector, 12))[i];
        return items;
    }

    [Fact]
    public void ReallocateKeepsWholeBlocks()
    {
        ArgumentVector vector = NewVector();
        ArgumentVector* v = &vector;

        Module.Reallocate(v, 10);
        // A request for 10 rounds up to 16, two whole blocks.
        Assert.Equal(16, Field(v, 8));
        int buffer = Field(v, 12);
        Assert.NotEqual(0, buffer);

        Module.Reallocate(v, 12);
        Assert.Equal(buffer, Field(v, 12));

        Module.Reallocate(v, 0);
        Assert.Equal(0, Field(v, 12));
        Assert.Equal(0, Field(v, 8));
    }

    [Fact]
    public void PushBackAcrossGrowthAndEraseFromTheMiddleKeepOrder()
    {
        ArgumentVector vector = NewVector();
        ArgumentVector* v = &vector;

        for (int i = 1; i <= 20; i++)
        {
            void* item = (void*)i;
            Module.PushBack(v, &item);
        }
        Assert.Equal(24, Field(v, 8));
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 }, Items(v));

        int* start = (int*)Field(v, 12);
        // Erasing the half-open range from index 2 up to 17 drops values 3 to 17.
        Module.Erase(v, (void**)(start + 2), (void**)(start + 17));
        Assert.Equal(new[] { 1, 2, 18, 19, 20 }, Items(v));
    }
}
