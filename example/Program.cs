using System;
using Intel.SSR.Actions.BoardControl;
using Intel.SSR.Services.HostInterface;

/// <summary>
/// Resets and restarts a simulated board through each path; run from this folder, which holds
/// timers.ini and system.ini. The optional argument is the link type, Pci or Sucket.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        HostInterfaceType type = args.Length > 0 ? Enum.Parse<HostInterfaceType>(args[0], true) : HostInterfaceType.Pci;
        SimulatedBoard board = new SimulatedBoard(type, 0xF0000000, 3);
        BoardControl control = new BoardControl(board, new stlibs.stlibs());

        control.ICHResetBoard();
        control.ICHRestartBoard();
        control.KTCtargetReset();
        control.KTCtargetRestart();
        control.GoshenResetThroughKTC();
        Console.WriteLine("Control register = 0x" + board.HIFreadUint(0x100004).ToString("X"));
        control.NbHooksReset();
        Console.WriteLine("Control register = 0x" + board.HIFreadUint(0x100004).ToString("X"));
    }
}
