// Stand-in for the board under test and its KTC card, a device that is not to be had here. It
// keeps the card's registers, counts target resets, reboots at once and then posts ready on
// port 80 after a set number of reads.
using System;
using System.Collections.Generic;

namespace Intel.SSR.Services.HostInterface
{
    /// <summary>
    /// Simulated board reached through the host interface
    /// </summary>
    public class SimulatedBoard : IHostInterface
    {
        #region Constants

        private const uint CONTROL = 0x100004;
        private const uint COUNTER = 0x100018;
        private const byte BOOTING = 0x2A;
        private const byte READY = 0xF6;

        #endregion

        #region Fields

        private HostInterfaceType type;
        private ulong bar;
        private int bootReads;
        private int bootReadsLeft;
        private bool linkDown;
        private Dictionary<uint, uint> registers = new Dictionary<uint, uint>();

        #endregion

        #region Constructors

        /// <summary>
        /// constructor: after each reboot, bootReads reads of port 80 come before the ready code
        /// </summary>
        public SimulatedBoard(HostInterfaceType type, ulong bar, int bootReads)
        {
            this.type = type;
            this.bar = bar;
            this.bootReads = bootReads;
        }

        #endregion

        #region Methods

        public void Init(int interfaceType, object parameter)
        {
            type = (HostInterfaceType)interfaceType;
            linkDown = false;
        }

        public void UnInit()
        {
            linkDown = true;
        }

        public HostInterfaceType GetInterfaceType()
        {
            CheckLink();
            return type;
        }

        /// <summary>
        /// A write to CF9h with the CPU-reset bit set reboots the board
        /// </summary>
        public void HTIOwriteByte(ushort port, byte value)
        {
            CheckLink();
            if (port == 0xCF9 && (value & 0x04) != 0)
                bootReadsLeft = bootReads;
        }

        public byte ReadPort80()
        {
            CheckLink();
            if (bootReadsLeft == 0)
                return READY;
            bootReadsLeft--;
            return BOOTING;
        }

        public uint HIFreadUint(uint offset)
        {
            CheckLink();
            uint value;
            registers.TryGetValue(offset, out value);
            return value;
        }

        /// <summary>
        /// A target reset (1) or restart (2) in the control register raises the counter and
        /// reboots the board
        /// </summary>
        public void HIFwriteUint(uint offset, uint value)
        {
            CheckLink();
            registers[offset] = value;
            if (offset == CONTROL && (value == 0x1 || value == 0x2))
            {
                registers[COUNTER] = HIFreadUint(COUNTER) + 1;
                bootReadsLeft = bootReads;
            }
        }

        public uint HTreadUint(ulong address)
        {
            return HIFreadUint((uint)(address - bar));
        }

        public void HTwriteUint(ulong address, uint value)
        {
            HIFwriteUint((uint)(address - bar), value);
        }

        private void CheckLink()
        {
            if (linkDown)
                throw new InvalidOperationException("The link to the board is down");
        }

        #endregion
    }
}
