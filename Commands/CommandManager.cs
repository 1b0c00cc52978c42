/*
 * Moves commands both ways between managed code and a native tunnel library. Send packs an
 * IuiCommand into a zeroed IcCommand block at fixed byte offsets and has the native side run it.
 * It then reads back the out arguments and error code and frees what it packed. The native side
 * calls in through entry points registered by the static constructor, which Module forwards to
 * RecieveKernelCommand, Translate and WriteToFile. These use the static delegates set by the three
 * setters, which all instances share. Arguments travel as pointers to native DataStruct blocks
 * held in ArgumentVector blocks.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Zenrorix.Tools.Command;
namespace Commands
{
    /// <summary>
    /// Send and ClearCommandOutArgs take the address of a command block laid out as
    /// CommandManager.Send fills it.
    /// </summary>
    public class Kernel
    {
        [DllImport("CTunnel.dll", EntryPoint = "Kernel", CharSet = CharSet.Unicode)]
        public static unsafe extern bool Send(IcCommand* pCom);

        [DllImport("CTunnel.dll", EntryPoint = "ClearCommandOutArgs", CharSet = CharSet.Unicode)]
        public static unsafe extern void ClearCommandOutArgs(IcCommand* pCom);

        [DllImport("CTunnel.dll", EntryPoint = "VerifyConnection", CharSet = CharSet.Unicode)]
        public static extern Int32 VerifyConnection();
    }




    public class CommandManager
    {

        #region delegates
        public delegate bool CallBackDelegate(IuiCommand com);
        public delegate void TranslateCallBackDelegate(String key, ref String word);
        public delegate void WriteToFileCallBackDelegate(String word);
        #endregion

        #region static member
        /// <summary>
        /// The setters write these static fields, so every CommandManager instance shares them;
        /// null makes the matching tunnel call return false or do nothing.
        /// </summary>
        public static CallBackDelegate g_pfInfoCb = null;
        public static TranslateCallBackDelegate g_pTranslateCb = null;
        public static WriteToFileCallBackDelegate g_pWriteToFileCb = null;

        public static CommandManager pManager;
        #endregion

        #region tunnel entry points
        private unsafe delegate void WriteToFileEntry(char* word);
        private unsafe delegate void TranslateEntry(sbyte* key, char* word);
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe delegate bool ReceiveKernelCommandEntry(IcCommand* command, [MarshalAs(UnmanagedType.U1)] bool bClear);

        // Kept here so that they live as long as the tunnel may call them
        private static ReceiveKernelCommandEntry g_pfReceiveEntry;
        private static WriteToFileEntry g_pfWriteToFileEntry;
        private static TranslateEntry g_pfTranslateEntry;

        /// <summary>
        /// Hands Module's entry points to the tunnel once, when a program first uses a
        /// CommandManager: slot 0 receive, 1 write to file, 2 translate.
        /// </summary>
        static unsafe CommandManager()
        {
            g_pfReceiveEntry = Module.ReceiveKernelCommand;
            g_pfWriteToFileEntry = Module.WriteToFile;
            g_pfTranslateEntry = Module.Translate;
            Module.ExchangePointer((void*)Marshal.GetFunctionPointerForDelegate(g_pfReceiveEntry), 0, null);
            Module.ExchangePointer((void*)Marshal.GetFunctionPointerForDelegate(g_pfWriteToFileEntry), 1, null);
            Module.ExchangePointer((void*)Marshal.GetFunctionPointerForDelegate(g_pfTranslateEntry), 2, null);
        }
        #endregion

    
        public void SetDllCb(CallBackDelegate pfInfoCb) {
            g_pfInfoCb = pfInfoCb;
        }

        public void SetTranslateCb(TranslateCallBackDelegate pTranslateCb){
            g_pTranslateCb = pTranslateCb;
        }

        public void SetWriteToFileCb(WriteToFileCallBackDelegate pWriteToFileCb) {
            g_pWriteToFileCb = pWriteToFileCb;
        }

        public Int32 VerifyConnection()
        {
            
            return Kernel.VerifyConnection();
        }

        /// <summary>
        /// Packs the command's name, option, mouse and in arguments, sends it to the controller,
        /// and gives the command the out arguments and error code that come back. Returns what the
        /// controller returned.
        /// </summary>
        public unsafe bool Send(IuiCommand com)
        {
            // new zeroes the whole block, so byte 63 stays the name's terminator and the out
            // vector starts with null start, end and capacity.
            IcCommand command = new IcCommand();
            byte* self = (byte*)&command;
            // 500 bytes is the most StringToCharPointer writes; only the first 63 reach the block,
            // so a longer name is cut.
            sbyte* name = stackalloc sbyte[500];
            StringToCharPointer(com.GetName(), name);
            // The name field holds 63 chars and the terminator
            Buffer.MemoryCopy(name, self, 64, 63);
            *(int*)(self + 64) = com.GetOption();
            // Block size of the out and in vectors
            *(int*)(self + 76) = 8;
            *(int*)(self + 96) = 8;
            *(int*)(self + 112) = com.m_Mouse.X;
            *(int*)(self + 116) = com.m_Mouse.Y;
            *(int*)(self + 120) = com.m_Mouse.Flags;
            // Each in argument becomes native memory pointed to from the vector at offset 92,
            // which ReleaseArguments frees after the call.
            PackArguments(com.m_vecInArgs, (ArgumentVector*)(self + 92));

            bool result = Kernel.Send(&command);

            // The out vector sits at offset 72 and the error code at 68; both are read before
            // anything is freed.
            ReadArguments((ArgumentVector*)(self + 72), com.AddOutArg);
            com.SetErrorCode(*(int*)(self + 68));
            // Freeing comes only after both vectors are read, because ReadArgument copies the
            // values into managed objects that outlive the native memory.
            Module.ReleaseArguments(&command);
            Kernel.ClearCommandOutArgs(&command);
            return result;
        }

        /// <summary>
        /// The tunnel's call of a command: false when no info callback is set, else the callback
        /// gets the command and its out arguments and error code go back into it.
        /// </summary>
        public static unsafe bool RecieveKernelCommand(IcCommand* command, bool bClear)
        {
            // Returning here leaves the block untouched, with no out arguments or error code
            // written.
            if (g_pfInfoCb == null)
                return false;
            byte* self = (byte*)command;
            // The name is read up to its terminator and the option from offset 64, the same layout
            // Send writes.
            IuiCommand com = new IuiCommand(new String((sbyte*)self), *(int*)(self + 64));
            com.m_Mouse.X = *(int*)(self + 112);
            com.m_Mouse.Y = *(int*)(self + 116);
            com.m_Mouse.Flags = *(int*)(self + 120);
            ReadArguments((ArgumentVector*)(self + 92), com.AddInArg);

            bool result = g_pfInfoCb(com);

            // Without bClear, the callback's out arguments are appended after any already in the
            // vector.
            if (bClear)
                Kernel.ClearCommandOutArgs(command);
            PackArguments(com.m_vecOutArgs, (ArgumentVector*)(self + 72));
            *(int*)(self + 68) = com.GetErrorCode();
            return result;
        }

        /// <summary>
        /// Replaces the word with the translate callback's answer for the key, when one is set.
        /// </summary>
        public static unsafe void Translate(sbyte* key, char* word)
        {
            if (g_pTranslateCb == null)
                return;
            // wcscpy writes the answer over the caller's buffer, so that buffer must have room for
            // the answer and its terminator.
            String text = new String(word);
            g_pTranslateCb(new String(key), ref text);
            fixed (char* answer = text)
                Module.wcscpy(word, answer);
        }

        public static unsafe void WriteToFile(char* word)
        {
            if (g_pWriteToFileCb != null)
                g_pWriteToFileCb(new String(word));
        }

        // Packs each argument into a DataStruct at the end of the vector
        private static unsafe void PackArguments(ArrayList args, ArgumentVector* vector)
        {
            // PushBack copies the pointer value out of the local, so the same local can be reused
            // for the next argument.
            foreach (Object arg in args)
            {
                DataStruct* item = PackArgument(arg);
                Module.PushBack(vector, (void**)&item);
            }
        }

        private static unsafe DataStruct* PackArgument(Object arg)
        {
            switch (arg)
            {
                // Each case copies into fresh native memory, so a pinned array or local only has
                // to live for the duration of the call.
                case int value:
                    return Module.LONG_ARG(1, &value);
                case int[] values:
                    fixed (int* p = values)
                        return Module.LONG_ARG(values.Length, p);
                case double value:
                    return Module.DOUBLE_ARG(1, &value);
                case double[] values:
                    fixed (double* p = values)
                        return Module.DOUBLE_ARG(values.Length, p);
                case bool value:
                    return Module.BOOL_ARG(value);
                case bool[] values:
                    fixed (bool* p = values)
                        return Module.BOOL_ARG(values.Length, p);
                case String value:
                    // The string is cut to 500 bytes, then copied again by STRING_ARG, so this
                    // stack buffer need not outlast the case.
                    sbyte* str = stackalloc sbyte[500];
                    StaticStringToCharPointer(value, str);
                    return Module.STRING_ARG(str);
            }
            // null and every other type, such as long or float, end here.
            throw new ArgumentException("Unsupported argument type: " + (arg == null ? "null" : arg.GetType().ToString()));
        }

        // Hands each argument of the vector, read back as an object, to add
        private static unsafe void ReadArguments(ArgumentVector* vector, Action<Object> add)
        {
            // The vector's start and end pointers sit at offsets 12 and 16 as 32-bit values, and
            // each 4-byte slot between them holds one DataStruct pointer.
            int* current = (int*)(*(int*)((byte*)vector + 12));
            int* end = (int*)(*(int*)((byte*)vector + 16));
            for (; current != end; current++)
                add(ReadArgument((DataStruct*)(*current)));
        }

        private static unsafe Object ReadArgument(DataStruct* arg)
        {
            // Fields are value pointer, type tag (1 int, 2 bool, 3 double, 5 string), array flag
            // and count. Int and double pick a scalar by count, so a one-element array comes back
            // as a plain value. Bool uses the array flag, so bool[1] stays an array. Any other tag
            // gives null.
            int* fields = (int*)arg;
            void* value = (void*)fields[0];
            int count = fields[3];
            switch (fields[1])
            {
                case 1:
                    if (count == 1)
                        return *(int*)value;
                    return new Span<int>(value, count).ToArray();
                case 2:
                    if (fields[2] == 0)
                        return *(bool*)value;
                    return new Span<bool>(value, count).ToArray();
                case 3:
                    if (count == 1)
                        return *(double*)value;
                    return new Span<double>(value, count).ToArray();
                case 5:
                    return new String((sbyte*)value);
            }
            return null;
        }
        /// <summary>
        /// Each char keeps only its low byte. Example: "abc" gives 97, 98, 99, 0, and an empty
        /// string gives just 0. At 500 chars or more, byte 499 is overwritten by the terminator,
        /// leaving 499 chars.
        /// </summary>
        private static unsafe void StaticStringToCharPointer(String s1, sbyte* str) {
            int i = 0;
            if (s1.Length > 0)
                for (; i < 500; i++) {
                    str[i] = (sbyte)s1[i];
                    if (i + 1 >= s1.Length)
                        break;
                }
            if (s1.Length < 500)
                str[s1.Length] = 0;
            else
                str[499] = 0;
        }
        /// <summary>
        /// Does the same as StaticStringToCharPointer, as an instance method for Send.
        /// </summary>
        private unsafe void StringToCharPointer(String s1, sbyte* str) {
            int i = 0;
            if (s1.Length > 0)
                for (; i < 500; i++) {

                    str[i] = (sbyte)s1[i];
                    if (i + 1 >= s1.Length)
                        break;
                }
            if (s1.Length < 500)
                str[s1.Length] = 0;
            else
                str[499] = 0;
        }
    }
}
