/*
 * Drives board and target resets over a host interface, then waits for the board to come back.
 * Four reset methods follow one pattern: write a reset value, close the interface, sleep for a
 * delay set in the constructor from timers.ini or through the properties, reopen the same
 * interface type, and poll the port 80 code until it reads F6h or F5h or the retry budget runs
 * out. The two KTC target methods also read a counter register before and after, and log an error
 * unless it rose by exactly one. The last two public methods only write a reset value and do not
 * wait. Logging goes through helpers that accept a null logger.
 */
using System;
using Intel.SSR.Services.HostInterface;
using System.Threading;
using Intel.SSR.Formats.Ini;
using System.IO;

namespace Intel.SSR.Actions.BoardControl
{
    /// <summary>
    /// BoardControl Class 
    /// </summary>
    public class BoardControl
    {
        #region Constants

        /// <summary>
        /// Number of extra port 80 reads after the first one; each wait loop makes at most 1 + 150
        /// = 151 reads before it gives up, with no pause between reads.
        /// </summary>
        private const int MAX_RETRY = 150;

        #endregion
                
        

        #region Fields

        /// <summary>
        /// Host interface used for every register and port access; each reset method closes it and
        /// reopens it during the method.
        /// </summary>
        private IHostInterface hif;
        private stlibs.stlibs logger;
        /// <summary>
        /// The four delays are in milliseconds, since each one is passed straight to Thread.Sleep
        /// between UnInit and Init.
        /// </summary>
        private int iCHresetDelay;
        private int iCHrestartDelay;
        private int kTCtargetResetDelay;
        private int kTCtargetRestartDelay;

        #endregion

        #region Constructors

        /// <summary>
        /// constructor
        /// </summary>
        public BoardControl(IHostInterface hif, stlibs.stlibs logger)
        {
            try
            {
                // Both references are stored before the ini file is read, so a parse failure
                // further down still happens after they are assigned.
                this.hif = hif;
                this.logger = logger;

                // Configure delays values
                ini objTimersFile = new ini(Path.Combine(Directory.GetCurrentDirectory(), "timers.ini"));


                // The file is opened from the process's current directory, not the assembly's, so
                // which timers.ini is used depends on where the process was started.
                string strIcH_reset_delay = objTimersFile.IniReadValue("ICHRESET", "delay");
                string strIcH_restart_delay = objTimersFile.IniReadValue("ICHRESTART", "delay");                
                string strKTCtargetReset_delay = objTimersFile.IniReadValue("KTC", "targetreset");
                string strKTCtargetRestart_delay = objTimersFile.IniReadValue("KTC", "targetrestart");




                // An empty value falls back to a default, 10000 ms (10 s) for the two ICH delays;
                // a non-empty value that is not an integer makes int.Parse throw, and the
                // exception leaves the constructor.
                if (strIcH_reset_delay == "")
                    iCHresetDelay = 10000;
                else
                    iCHresetDelay = int.Parse(strIcH_reset_delay);

                if (strIcH_restart_delay == "")
                    iCHrestartDelay = 10000;
                else
                    iCHrestartDelay = int.Parse(strIcH_restart_delay);

                // KTC delays default to 20000 ms (20 s), twice the ICH defaults.
                if (strKTCtargetReset_delay == String.Empty )
                    kTCtargetResetDelay = 20000;
                else
                    kTCtargetResetDelay  = int.Parse(strKTCtargetReset_delay);                

                if (strKTCtargetRestart_delay == String.Empty)
                    kTCtargetRestartDelay = 20000;
                else
                    kTCtargetRestartDelay = int.Parse(strKTCtargetRestart_delay);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        #endregion

        #region Properties

        /// <summary>
        /// Write-only setters let a caller override a delay read from timers.ini after
        /// construction; the new value applies from the next reset call.
        /// </summary>
        public int ICHresetDelay
        {
            set { this.iCHresetDelay = value; }
        }

        public int ICHrestartDelay
        {
            set { this.iCHrestartDelay = value; }
        }

        public int KTCtargetResetDelay
        {
            set { this.kTCtargetResetDelay = value; }
        }

        public int KTCtargetRestartDelay
        {
            set { this.kTCtargetRestartDelay = value; }
        }


        #endregion

        #region Methods

        /// <summary>
        /// reset board
        /// </summary>
        public void ICHResetBoard()
        {
            try
            {
                wtinfo("ICH reset...");

                //config reset to CF9h
                hif.HTIOwriteByte(0xCF9, 0x06);
                
                int iRetry;
                int ifac = (int)hif.GetInterfaceType();
                // The interface type is read before UnInit so that Init reopens the same kind of
                // interface after the sleep.
                hif.UnInit();
                Thread.Sleep(iCHresetDelay);
                hif.Init(ifac, null);

                // The first read counts toward the wait; if it already shows F6h or F5h the retry
                // loop is skipped.
                byte pb80 = hif.ReadPort80();

                if (pb80 != 0xF6 && pb80 != 0xF5)
                {
                    // The break is tested before each read, so a match on the last read still ends
                    // the loop and passes the check after it.
                    for (iRetry = 0; iRetry < MAX_RETRY; iRetry++)
                    {
                        if (pb80 == 0xF6 || pb80 == 0xF5)
                            break;
                        pb80 = hif.ReadPort80();
                    }

                    // A last code read that is still neither F6h nor F5h marks a timeout; it is
                    // put in the message in hex.
                    if (pb80 != 0xF6 && pb80 != 0xF5)
                        throw new Exception("Can't reset board...Port 80 = " + pb80.ToString("X"));
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// restart board
        /// </summary>
        public void ICHRestartBoard()
        {
            try
            {
                // Same sequence as ICHResetBoard, except it writes 0x0E to CF9h, waits
                // iCHrestartDelay and uses a restart message on timeout.
                wtinfo("ICH restart...");
                //config reset to CF9h
                hif.HTIOwriteByte(0xCF9, 0x0E);

                int iRetry;
                int ifac = (int)hif.GetInterfaceType();
                hif.UnInit();
                Thread.Sleep(iCHrestartDelay);
                hif.Init(ifac, null);

                byte pb80 = hif.ReadPort80();

                if (pb80 != 0xF6 && pb80 != 0xF5)
                {
                    for (iRetry = 0; iRetry < MAX_RETRY; iRetry++)
                    {
                        if (pb80 == 0xF6 || pb80 == 0xF5)
                            break;
                        pb80 = hif.ReadPort80();
                    }

                    if (pb80 != 0xF6 && pb80 != 0xF5)
                        throw new Exception("Can't restart board...Port 80 = " + pb80.ToString("X"));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes 1 to the KTC control register at offset 0x100004, waits as the ICH methods do,
        /// then checks that the counter at offset 0x100018 went up by one. A failed wait throws,
        /// but a wrong counter only logs an error.
        /// </summary>
        public void KTCtargetReset()
        {
            string KTCVendorId = "82A2";
            uint uiCounter1;
            uint uiCounter2;

            try
            {
                // The BAR address is looked up even on the Sucket interface, where the HIF calls
                // use the bare offsets and barAddr goes unused.
                ulong barAddr = tutilities.SytemINIoperations.GetBarAsUlong(KTCVendorId, 0x02);

                wtinfo("KTC target reset...");

                //Read counter first
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    uiCounter1 = hif.HIFreadUint(0x100018);
                else
                    uiCounter1 = hif.HTreadUint(barAddr + 0x100018);

                // Each register access branches on interface type: Sucket uses HIF calls with the
                // bare offset, any other type uses HT calls with barAddr plus that offset.
                wtdebug(String.Format("Counter before = {0}", uiCounter1));
                
                //Send reset
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    hif.HIFwriteUint(0x100004, 0x1);
                else
                    hif.HTwriteUint(barAddr + 0x100004, 0x1);

                int iRetry;
                // Delay here is kTCtargetResetDelay, 20 s by default, rather than the ICH delay.
                int ifac = (int)hif.GetInterfaceType();
                hif.UnInit();
                Thread.Sleep(kTCtargetResetDelay);
                hif.Init(ifac, null);
                                
                byte pb80 = hif.ReadPort80();
                if (pb80 != 0xF6 && pb80 != 0xF5)
                {
                    for (iRetry = 0; iRetry < MAX_RETRY; iRetry++)
                    {
                        if (pb80 == 0xF6 || pb80 == 0xF5)
                            break;
                        pb80 = hif.ReadPort80();                        
                    }

                    if (pb80 != 0xF6 && pb80 != 0xF5)
                        throw new Exception("Can't reset board...Port 80 = " + pb80.ToString("X"));               
                }


                //Read and verify counter
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                uiCounter2 = hif.HIFreadUint(0x100018);
                else
                uiCounter2 = hif.HTreadUint(barAddr + 0x100018);

                wtdebug(String.Format("Counter after = {0}", uiCounter2));
                // The sum is unchecked uint arithmetic, so a counter of 4294967295 before expects
                // 0 after; a mismatch is only logged, and the method returns normally.
                if (uiCounter2 != (uiCounter1 + 1))
                    wterror("Can not reset target !");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same sequence as KTCtargetReset, but it writes 2 to the control register and uses the
        /// restart delay and messages.
        /// </summary>
        public void KTCtargetRestart()
        {
            uint uiCounter1;
            uint uiCounter2;
            int iRetry;
            int ifac;
            ulong barAddr = 0;
            string KTCVendorId = "82A2";

            try
            {
                barAddr = tutilities.SytemINIoperations.GetBarAsUlong(KTCVendorId, 0x02);

                // Unlike the other KTC methods, the looked-up BAR is passed through
                // CheckAndPrepareBarAddress before use, and the result replaces it.
                barAddr = tutilities.SystemINIChecker.CheckAndPrepareBarAddress(barAddr);

                wtinfo("KTC target restart...");

                //Read counter first
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    uiCounter1 = hif.HIFreadUint(0x100018);
                else
                    uiCounter1 = hif.HTreadUint(barAddr + 0x100018);
                wtdebug(String.Format("Counter before = {0}", uiCounter1));

                // Writes 2 where KTCtargetReset writes 1, to the same control register offset.
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    hif.HIFwriteUint(0x100004, 0x2);
                else
                    hif.HTwriteUint(barAddr + 0x100004, 0x2);


                ifac = (int)hif.GetInterfaceType();

                hif.UnInit();
                Thread.Sleep(kTCtargetRestartDelay);
                hif.Init(ifac, null);
                                
                byte pb80 = hif.ReadPort80();
                
                // Lowercase hex literals are the same values as the F6h and F5h checks in the
                // other methods.
                if (pb80 != 0xf6 && pb80 != 0xf5)
                {
                    for (iRetry = 0; iRetry < MAX_RETRY; iRetry++)
                    {
                        if (pb80 == 0xf6 || pb80 == 0xf5)

                             break;

                        pb80 = hif.ReadPort80();
                        
                    }

                    if (pb80 != 0xf6 && pb80 != 0xf5)
                        throw new Exception("Can't restart board...Port 80 = " + pb80.ToString("X"));
                }
                                
           
                //Read and verify counter
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    uiCounter2 = hif.HIFreadUint(0x100018);
                else
                    uiCounter2 = hif.HTreadUint(barAddr + 0x100018);

                wtdebug(String.Format("Counter after = {0}", uiCounter2));
                // Same one-step counter rule as the reset method; this also runs only when the
                // port 80 wait succeeded, since a timeout throws first.
                if (uiCounter2 != (uiCounter1 + 1))
                    wterror("Can not restart target !");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes 0x200 to the KTC control register and returns at once, with no UnInit, delay,
        /// port 80 wait or counter check, so any wait is left to the caller.
        /// </summary>
        public void GoshenResetThroughKTC()
        {
            string KTCVendorId = "82A2";

            try
            {
                // The BAR lookup comes first, so if it throws, nothing is written.
                ulong barAddr = tutilities.SytemINIoperations.GetBarAsUlong(KTCVendorId, 0x02);

                //Send reset
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    hif.HIFwriteUint(0x100004, 0x200);
                else
                    hif.HTwriteUint(barAddr + 0x100004, 0x200);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Like GoshenResetThroughKTC, but it writes 0x100 to the same control register; it neither
        /// logs nor waits for the board.
        /// </summary>
        public void NbHooksReset()
        {
            string KTCVendorId = "82A2";

            try
            {
                ulong barAddr = tutilities.SytemINIoperations.GetBarAsUlong(KTCVendorId, 0x02);

                //Send reset
                if (hif.GetInterfaceType() == HostInterfaceType.Sucket)
                    hif.HIFwriteUint(0x100004, 0x100);
                else
                    hif.HTwriteUint(barAddr + 0x100004, 0x100);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        #region helpers
        
        /// <summary>
        /// write log info
        /// </summary>
        /// <param name="message"></param>
        private void wtinfo(string message)
        {
            // Logging is skipped when no logger was passed, so every log helper accepts a null logger.
            if (logger != null)
                logger.wtinfo(message);
        }

        /// <summary>
        /// write log error
        /// </summary>
        /// <param name="message"></param>
        private void wterror(string message)
        {
            // Errors are logged only when a logger is present; with a null logger a failed counter
            // check leaves no trace, because it does not throw.
            if (logger != null)
                logger.wterror(message);
        }

        /// <summary>
        /// write log warning
        /// </summary>
        /// <param name="message"></param>
        private void wtwarning(string message)
        {
            if (logger != null)
                logger.wtwarning(message);

        }

        /// <summary>
        /// Debug output is where the before and after counter values appear, so they show only when
        /// a logger is set.
        /// </summary>
        private void wtdebug(string message)
        {
            if (logger != null)
                logger.wtdebug(message);
        }
        #endregion

        #endregion
    }
}
