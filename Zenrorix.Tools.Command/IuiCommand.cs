using System;
using System.Collections;

namespace Zenrorix.Tools.Command
{
    public class IuiCommand
    {
        // Command type enumeration
        public enum CommandType { NONE, INIT, GET, SET, SHOW, CLOSE };

        // Mouse info
        public class MouseEventArgs
        {
            // [x,y] of the mouse event
            public int X;
            public int Y;

            // Flags that came with the event
            public int Flags;

            // Any other mouse options
            public Object Any;

            // Constructor
            public MouseEventArgs()
            {
                X = 0;
                Y = 0;
                Flags = 0;
                Any = null;
            }
        };

        // Name of function symbol
        private string m_strName;

        // Command option
        private int m_nOption;

        // Incoming and outgoing args
        public ArrayList m_vecInArgs;
        public ArrayList m_vecOutArgs;

        // Error code
        int m_nErrorCode;

        // Mouse info
        public MouseEventArgs m_Mouse;

        // Constructor
        public IuiCommand(string strName, int nOption)
        {
            // Mouse details always start as an all-zero object, so handlers can read X, Y and
            // Flags without a null check.
            m_Mouse = new MouseEventArgs();
            m_strName = strName;
            m_nOption = nOption;
            // Zero is the starting error code until a handler calls SetErrorCode.
            m_nErrorCode = 0;
            // Both argument lists start empty rather than null, so NumInArgs and NumOutArgs return
            // 0 before any argument is added.
            m_vecInArgs = new ArrayList();
            m_vecOutArgs = new ArrayList();
        }

        // Return the name
        public string GetName()
        {
            return m_strName;
        }
        // Return the option code
        public int GetOption()
        {
            return m_nOption;
        }

        // Return the size of the incoming arg vector
        public int NumInArgs()
        {
            return m_vecInArgs.Count;
        }

        // Return the size of the outgoing arg vector
        public int NumOutArgs()
        {
            return m_vecOutArgs.Count;
        }

        // Add an incoming argument as an object (string real int etc)
        public void AddInArg(Object Arg)
        {
            // ArrayList accepts null and duplicates, and each call appends at the next position.
            m_vecInArgs.Add(Arg);
        }

        // Add an outgoing argument as an object (string real int etc)
        public void AddOutArg(Object Arg)
        {
            m_vecOutArgs.Add(Arg);
        }

        // Get ref to incoming argument
        public Object GetInArg(int nPos)
        {
            // A position past the end yields a boxed int 0 instead of throwing, so callers cannot
            // tell a missing argument from a stored 0; a negative position still throws from
            // ArrayList.
            if (nPos < m_vecInArgs.Count)
                return m_vecInArgs[nPos];
            return 0;
        }

        // Get ref to outgoing argument
        public Object GetOutArg(int nPos)
        {
            // Same rule as the incoming list: past the end returns a boxed 0 and a negative
            // position throws.
            if (nPos < m_vecOutArgs.Count)
                return m_vecOutArgs[nPos];
            return 0;
        }

        // Set the returned error code
        public void SetErrorCode(int errorCode)
        {
            m_nErrorCode = errorCode;
        }

        // Get the returned error code
        public int GetErrorCode()
        {
            return m_nErrorCode;
        }
    }

    // The callback function
    public delegate void CommandDelegate(IuiCommand com);
}
