using System;
using System.Runtime.InteropServices;
using Zenrorix.Tools.Command;
namespace Commands
{
    /// <summary>
    /// Entry points in CTunnel.dll. Send binds to the export named Kernel, not to one named Send.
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
        /// Process-wide and null until a setter runs. Each setter replaces the previous handler, so
        /// the last registration wins for every instance.
        /// </summary>
        public static CallBackDelegate g_pfInfoCb = null;
        public static TranslateCallBackDelegate g_pTranslateCb = null;
        public static WriteToFileCallBackDelegate g_pWriteToFileCb = null;

        public static CommandManager pManager;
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
        /// Writes at most 500 bytes, so the buffer must hold 500 bytes. Each UTF-16 char is cut to
        /// its low byte. An empty string gives a lone terminator. At 500 or more chars, index 499
        /// becomes the terminator, so a 600-char string keeps 499 chars.
        /// </summary>
        private static unsafe void StaticStringToCharPointer(String s1, sbyte* str) {
            int i = 0;
            if (s1.Length > 0)
                for (; i < 500; i++) {
                    Char c = s1[i];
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
        /// Same copy rules as StaticStringToCharPointer.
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
