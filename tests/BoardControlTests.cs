/*
 * xUnit tests that drive BoardControl against a SimulatedBoard and assert on what the board holds
 * afterwards: register values, the last CF9h byte, port 80 and the logged text. Each test builds a
 * temporary directory holding timers.ini and system.ini, makes it current and captures the
 * console. Dispose restores both and deletes the directory. Delays are read from BoardControl's
 * private fields by reflection, and a Stopwatch times jobs whose delays were set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Intel.SSR.Actions.BoardControl;
using Intel.SSR.Services.HostInterface;
using Xunit;

// The tests share the process's current directory and console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in a fresh current directory holding timers.ini (no delays) and system.ini
/// (the KTC card's BAR), with the console captured.
/// </summary>
public class BoardControlTests : IDisposable
{
    /// <summary>
    /// Equals the BAR2 value written to system.ini, so addresses built from that BAR reach
    /// SimulatedBoard's HTreadUint and HTwriteUint as the plain register offsets.
    /// </summary>
    private const ulong BAR = 0xF0000000;
    private const uint CONTROL = 0x100004;
    private const uint COUNTER = 0x100018;

    /// <summary>
    /// Field initializers run before the constructor body, so these hold the directory and writer
    /// that were in place before the constructor replaces them.
    /// </summary>
    private readonly string oldDirectory = Directory.GetCurrentDirectory();
    private readonly TextWriter oldOut = Console.Out;
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new StringWriter();

    public BoardControlTests()
    {
        Directory.SetCurrentDirectory(directory);
        Console.SetOut(output);
        // All four delays are zero so the jobs poll at once; the section and key names are those
        // checked by the first test.
        File.WriteAllText("timers.ini", "[ICHRESET]\ndelay=0\n[ICHRESTART]\ndelay=0\n[KTC]\ntargetreset=0\ntargetrestart=0\n");
        File.WriteAllText("system.ini", "[82A2]\nBAR2=F0000000\n");
    }

    public void Dispose()
    {
        Console.SetOut(oldOut);
        Directory.SetCurrentDirectory(oldDirectory);
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// Stand-in board that also records the last byte written to CF9h
    /// </summary>
    private class RecordingBoard : SimulatedBoard, IHostInterface
    {
        /// <summary>
        /// Stays 0 until a write to port CF9h arrives through the interface.
        /// </summary>
        public byte Cf9;

        public RecordingBoard(HostInterfaceType type, int bootReads) : base(type, BAR, bootReads)
        {
        }

        /// <summary>
        /// Because the class lists IHostInterface again, calls made through that interface reach
        /// this method and not the base one, which `new` only hides.
        /// </summary>
        public new void HTIOwriteByte(ushort port, byte value)
        {
            if (port == 0xCF9)
                Cf9 = value;
            base.HTIOwriteByte(port, value);
        }
    }

    /// <summary>
    /// GetField returns null for a name that does not exist, so renaming a field makes GetValue
    /// throw here.
    /// </summary>
    private static int[] Delays(BoardControl control)
    {
        return Array.ConvertAll(new[] { "iCHresetDelay", "iCHrestartDelay", "kTCtargetResetDelay", "kTCtargetRestartDelay" },
            field => (int)typeof(BoardControl).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control));
    }

    private static long Elapsed(Action job)
    {
        Stopwatch watch = Stopwatch.StartNew();
        job();
        return watch.ElapsedMilliseconds;
    }

    [Fact]
    public void DelaysComeFromTimersIniWithDefaultsForEmptyOrMissingKeys()
    {
        // Checks trimming and case-insensitive names: 7 is read from "Delay = 7", the empty
        // ICHRESTART value gives 10000, and the missing targetreset key gives 20000.
        File.WriteAllText("timers.ini", " [ichreset] \n Delay = 7 \n[ICHRESTART]\ndelay=\n[KTC]\ntargetrestart=9\n");
        BoardControl control = new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 0), null);
        Assert.Equal(new[] { 7, 10000, 20000, 9 }, Delays(control));

        File.Delete("timers.ini");
        control = new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 0), null);
        Assert.Equal(new[] { 10000, 10000, 20000, 20000 }, Delays(control));

        // A value that is not a number throws FormatException from the constructor.
        File.WriteAllText("timers.ini", "[KTC]\ntargetreset=soon\n");
        Assert.Throws<FormatException>(() => new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 0), null));
    }

    [Fact]
    public void DelaySettersOverrideTimersIni()
    {
        foreach ((Action<BoardControl> set, Action<BoardControl> job) in new (Action<BoardControl>, Action<BoardControl>)[]
        {
            (c => c.ICHresetDelay = 200, c => c.ICHResetBoard()),
            (c => c.ICHrestartDelay = 200, c => c.ICHRestartBoard()),
            (c => c.KTCtargetResetDelay = 200, c => c.KTCtargetReset()),
            (c => c.KTCtargetRestartDelay = 200, c => c.KTCtargetRestart()),
        })
        {
            BoardControl control = new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 0), null);
            set(control);
            // At least 200 ms shows that the setter's value was used and not the 0 from
            // timers.ini.
            Assert.True(Elapsed(() => job(control)) >= 200);
        }
    }

    [Theory]
    [InlineData("ICHResetBoard", 0x06)]
    [InlineData("ICHRestartBoard", 0x0E)]
    public void ICHResetAndRestartWriteCf9ReconnectAndWaitForPost(string job, byte cf9)
    {
        // SimulatedBoard's Init sets the link type and clears the down flag. If the link were left
        // down, GetInterfaceType would throw, so the next checks show that the job reconnected as
        // Sucket.
        RecordingBoard board = new RecordingBoard(HostInterfaceType.Sucket, 5);
        typeof(BoardControl).GetMethod(job).Invoke(new BoardControl(board, null), null);
        // Both 0x06 and 0x0E have bit 0x04 set, which SimulatedBoard takes as a reboot.
        Assert.Equal(cf9, board.Cf9);
        Assert.Equal(HostInterfaceType.Sucket, board.GetInterfaceType());
        // Ready is returned only once all five booting reads have been used up.
        Assert.Equal(0xF6, board.ReadPort80());
    }

    [Fact]
    public void EachPollAcceptsReadyOnTheLastReadAndThrowsOneReadLater()
    {
        // The first read and MAX_RETRY = 150 more: ready on the 151st passes, on the 152nd throws.
        foreach ((Action<BoardControl> job, string message) in new (Action<BoardControl>, string)[]
        {
            (c => c.ICHResetBoard(), "Can't reset board...Port 80 = 2A"),
            (c => c.ICHRestartBoard(), "Can't restart board...Port 80 = 2A"),
            (c => c.KTCtargetReset(), "Can't reset board...Port 80 = 2A"),
            (c => c.KTCtargetRestart(), "Can't restart board...Port 80 = 2A"),
        })
        {
            job(new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 150), null));
            BoardControl late = new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 151), null);
            Assert.Equal(message, Assert.Throws<Exception>(() => job(late)).Message);
        }
    }

    [Theory]
    [InlineData(HostInterfaceType.Pci)]
    [InlineData(HostInterfaceType.Sucket)]
    public void KTCtargetResetRaisesTheCounterByOne(HostInterfaceType type)
    {
        SimulatedBoard board = new SimulatedBoard(type, BAR, 3);
        new BoardControl(board, new stlibs.stlibs()).KTCtargetReset();
        Assert.Equal(1u, board.HIFreadUint(COUNTER));
        // Carriage returns are removed so the comparison holds whatever newline the platform uses.
        Assert.Equal("INFO: KTC target reset...\nDEBUG: Counter before = 0\nDEBUG: Counter after = 1\n", output.ToString().Replace("\r", ""));
    }

    [Fact]
    public void KTCtargetResetLogsAnErrorWhenTheCounterDoesNotRise()
    {
        // At this BAR the control address 0xE0100004 becomes offset (uint)(0xE0100004 -
        // 0xF0000000) = 0xF0100004, so CONTROL and COUNTER are never written.
        File.WriteAllText("system.ini", "[82A2]\nBAR2=E0000000\n");
        SimulatedBoard board = new SimulatedBoard(HostInterfaceType.Pci, BAR, 3);
        new BoardControl(board, new stlibs.stlibs()).KTCtargetReset();
        Assert.Equal(0u, board.HIFreadUint(COUNTER));
        Assert.Contains("ERROR: Can not reset target !", output.ToString());
    }

    [Theory]
    [InlineData(HostInterfaceType.Pci)]
    [InlineData(HostInterfaceType.Sucket)]
    public void KTCtargetRestartRaisesTheCounterByOneAtTheCheckedBar(HostInterfaceType type)
    {
        // The flag bits of a memory BAR are cleared before use.
        File.WriteAllText("system.ini", "[82A2]\nbar2 = F000000C\n");
        SimulatedBoard board = new SimulatedBoard(type, BAR, 3);
        new BoardControl(board, new stlibs.stlibs()).KTCtargetRestart();
        Assert.Equal(1u, board.HIFreadUint(COUNTER));
        // The BAR F000000C becomes F0000000 once ~0xF clears its flag bits; the control register
        // holds 2, the restart value.
        Assert.Equal(0x2u, board.HIFreadUint(CONTROL));
        Assert.DoesNotContain("ERROR", output.ToString());

        // With no system.ini, GetBarAsUlong returns 0 and CheckAndPrepareBarAddress throws.
        File.Delete("system.ini");
        Exception ex = Assert.Throws<Exception>(() => new BoardControl(board, null).KTCtargetRestart());
        Assert.Contains("BAR is not set", ex.Message);
    }

    [Theory]
    [InlineData(HostInterfaceType.Pci)]
    [InlineData(HostInterfaceType.Sucket)]
    public void GoshenAndNbHooksResetsWriteTheControlRegister(HostInterfaceType type)
    {
        SimulatedBoard board = new SimulatedBoard(type, BAR, 3);
        BoardControl control = new BoardControl(board, null);
        control.GoshenResetThroughKTC();
        Assert.Equal(0x200u, board.HIFreadUint(CONTROL));
        control.NbHooksReset();
        Assert.Equal(0x100u, board.HIFreadUint(CONTROL));
    }

    [Fact]
    public void ANullLoggerRunsTheJobSilently()
    {
        File.WriteAllText("system.ini", "[82A2]\nBAR2=E0000000\n");
        new BoardControl(new SimulatedBoard(HostInterfaceType.Pci, BAR, 3), null).KTCtargetReset();
        // The same BAR as above makes the counter fail to rise, yet nothing is written with a null
        // logger.
        Assert.Equal("", output.ToString());
    }
}
