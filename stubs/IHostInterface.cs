// Stand-in for the host interface service, the link between a tool and the board under test,
// which is not to be had here: the link types and only the members that BoardControl calls.

namespace Intel.SSR.Services.HostInterface
{
    /// <summary>
    /// Kind of link to the board: Pci reaches the card at host address BAR + offset, Sucket by
    /// the offset itself
    /// </summary>
    public enum HostInterfaceType
    {
        Pci,
        Sucket
    }

    /// <summary>
    /// Link to the board under test
    /// </summary>
    public interface IHostInterface
    {
        void Init(int interfaceType, object parameter);
        void UnInit();
        HostInterfaceType GetInterfaceType();
        void HTIOwriteByte(ushort port, byte value);
        byte ReadPort80();
        uint HIFreadUint(uint offset);
        void HIFwriteUint(uint offset, uint value);
        uint HTreadUint(ulong address);
        void HTwriteUint(ulong address, uint value);
    }
}
