/*
 * Checks CommandManager and IuiCommand from managed code: argument storage, the connection check,
 * a round trip through Send, Send's return value, the name handed to the write callback, cutting
 * of long text and refusal of unsupported types. In the round trip, the DLL callback echoes each
 * in argument back as an out argument. Each test gets a new instance, whose constructor clears all
 * three callbacks so none carries over from an earlier test.
 */
using System;
using Commands;
using Xunit;
using Zenrorix.Tools.Command;

// The callbacks are process-wide statics
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandManagerTests
{
    private readonly CommandManager m_Manager = new CommandManager();

    public CommandManagerTests()
    {
        m_Manager.SetDllCb(null);
        m_Manager.SetTranslateCb(null);
        m_Manager.SetWriteToFileCb(null);
    }

    [Fact]
    public void CommandKeepsArgumentsInOrderAndItsErrorCode()
    {
        IuiCommand com = new IuiCommand("Move", 1);
        com.AddInArg(5);
        com.AddInArg("axis");
        com.AddOutArg(2.5);
        com.SetErrorCode(7);

        Assert.Equal(new object[] { 5, "axis" }, com.m_vecInArgs.ToArray());
        // An index past the end yields 0 rather than throwing, and the same holds for out
        // arguments below.
        Assert.Equal(0, com.GetInArg(2));
        Assert.Equal(2.5, com.GetOutArg(0));
        Assert.Equal(0, com.GetOutArg(1));
        Assert.Equal(7, com.GetErrorCode());
    }

    [Fact]
    public void VerifyConnectionSeesTheHandedOverEntryPoints()
    {
        Assert.Equal(1, m_Manager.VerifyConnection());
    }

    [Fact]
    public void SendCarriesArgumentsOfEachTypeBothWays()
    {
        // One value of each supported kind: int, double and bool, each alone and as an array, plus
        // a string.
        object[] args = { 3, new[] { 1, 2, 3 }, 2.5, new[] { 0.5, -1.5 }, true, new[] { true, false, true }, "axis" };
        IuiCommand received = null;
        m_Manager.SetDllCb(com =>
        {
            received = com;
            foreach (object arg in com.m_vecInArgs)
                com.AddOutArg(arg);
            com.SetErrorCode(42);
            return true;
        });
        IuiCommand sent = new IuiCommand("Move", 4);
        sent.m_Mouse.X = 10;
        sent.m_Mouse.Y = 20;
        sent.m_Mouse.Flags = 3;
        foreach (object arg in args)
            sent.AddInArg(arg);

        Assert.True(m_Manager.Send(sent));

        Assert.Equal("Move", received.GetName());
        Assert.Equal(4, received.GetOption());
        Assert.Equal((10, 20, 3), (received.m_Mouse.X, received.m_Mouse.Y, received.m_Mouse.Flags));
        // Equal vectors on both sides show that types, values and order survive the trip in both
        // directions, as the mouse fields and option above do.
        Assert.Equal(args, received.m_vecInArgs.ToArray());
        Assert.Equal(args, sent.m_vecOutArgs.ToArray());
        Assert.Equal(42, sent.GetErrorCode());
    }

    [Fact]
    public void SendReturnsTheCallbacksAnswerAndFalseWithoutOne()
    {
        // No DLL callback is set yet, so Send answers false.
        Assert.False(m_Manager.Send(new IuiCommand("Stop", 0)));

        m_Manager.SetDllCb(com => false);
        Assert.False(m_Manager.Send(new IuiCommand("Stop", 0)));
        m_Manager.SetDllCb(com => true);
        Assert.True(m_Manager.Send(new IuiCommand("Stop", 0)));
    }

    [Fact]
    public void WriteToFileGetsTheTranslatedNameOrTheNameItself()
    {
        string written = null;
        m_Manager.SetWriteToFileCb(word => written = word);

        // Without a translate callback, the name itself is written.
        m_Manager.Send(new IuiCommand("Move", 0));
        Assert.Equal("Move", written);

        m_Manager.SetTranslateCb((string key, ref string word) => word = key == "Move" ? "Bewegen" : word);
        m_Manager.Send(new IuiCommand("Move", 0));
        Assert.Equal("Bewegen", written);
    }

    [Fact]
    public void LongNameAndStringArgumentAreCut()
    {
        IuiCommand received = null;
        m_Manager.SetDllCb(com => { received = com; return true; });
        IuiCommand sent = new IuiCommand(new string('n', 100), 0);
        sent.AddInArg(new string('s', 600));

        m_Manager.Send(sent);

        // The 100-character name arrives as 63 characters, one less than the 64-byte name field,
        // and the 600-character argument arrives as 499.
        Assert.Equal(new string('n', 63), received.GetName());
        Assert.Equal(new string('s', 499), received.GetInArg(0));
    }

    [Fact]
    public void SendRefusesAnArgumentOfAnUnsupportedType()
    {
        IuiCommand sent = new IuiCommand("Move", 0);
        sent.AddInArg(1.5f);

        // A float is not among the supported kinds, so Send throws ArgumentException.
        Assert.Throws<ArgumentException>(() => m_Manager.Send(sent));
    }
}
