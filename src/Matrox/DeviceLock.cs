/*
 * Keeps an ownership lock on a device as a file holding the owner's address, and reads, writes and
 * deletes it only through shell commands passed to the injected command delegate. Every read goes
 * through LockAddress, which accepts only content that looks like an address and deletes a lock
 * file older than the expiry window. Because of that, IsLocked, IsAvailbleToMe and Lock can each
 * remove a stale lock as a side effect. Lock checks availability first unless takeover is allowed.
 * Lock and Unlock both repeat their command batch until the delegate reports success with some
 * output.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Matrox
{
    public class DeviceLock : IDeviceLock
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The delegate runs a batch of shell commands, returns a status code and hands back the
        /// output lines; every device access in this class goes through it.
        /// </summary>
        private RunCommands commandDelegate;
        private string lockFile;
        /// <summary>
        /// Age limit for the lock file, checked against its modification time in seconds.
        /// </summary>
        private int lockExpirationMinutes;

        public DeviceLock(RunCommands commandDelegate, string lockFile = "/rw/lock" , int lockExpirationMinutes = 60)
        {
            this.commandDelegate = commandDelegate;
            this.lockFile = lockFile;
            this.lockExpirationMinutes = lockExpirationMinutes;
        }

        public bool IsLocked
        {
            // Reads LockAddress, so checking the lock can delete an expired lock file on the way.
            get { return LockAddress != String.Empty; }
        }

        public string LockAddress 
        {
            get
            {
                Log.Debug("Entering DeviceLock.LockAddress");
                string address = String.Empty;
                List<string> commands = new List<string>();
                int linesRead = 0;

                // The appended "echo $?" adds the exit status of cat as an extra output line.
                commands.Add("cat " + lockFile);
                commands.Add("echo $?");
                // Repeats the read only while the delegate returns no lines; content that fails
                // the checks below does not cause a retry and leaves the address empty.
                while (linesRead == 0)
                {
                    // Make sure the lock content is recognized as an ip address
                    List<string> lockFileContent;
                    int errorCode = commandDelegate(commands, out lockFileContent);
                    linesRead = lockFileContent.Count;
                    if ((errorCode == 0) && (linesRead > 0))
					{
                        if (lockFileContent[0].StartsWith("local"))
						{
							address = lockFileContent[0];
						}
						else
						{
							string[] ipChunks = lockFileContent[0].Split('.');
							if (ipChunks.Length == 4)
							{
								address = lockFileContent[0];
							}
						}
                    }
                }
                // The expiry check runs only when an address was accepted.
                if (address != String.Empty)
                {
                    linesRead = 0;
                    commands.Clear();
                    // Add the command that gets the file touch time in seconds
                    commands.Add("date +%s -r " + lockFile);

                    // Add the command that gets the current time in seconds
                    commands.Add("date +%s");
                    // Retries only when no lines come back; a nonzero code or a line count other
                    // than two leaves the lock in place without an age check.
                    while (linesRead == 0)
                    {
                        // If the lock is expired, remove it
                        List<string> lockFileTouchTimes;
                        int errorCode = commandDelegate(commands, out lockFileTouchTimes);
                        linesRead = lockFileTouchTimes.Count;
                        if ((errorCode == 0) && (linesRead == 2))
						{
							bool removeOldLock = false;
							try
							{
								// Parse the line as the number of seconds since jan 1 1970
								long lockLastTouched = Convert.ToInt64(lockFileTouchTimes[0]);

								// Parse the second line as the current time in seconds
								long currentTime = Convert.ToInt64(lockFileTouchTimes[1]);

								// With the default 60 minutes the limit is 3600 s: touched at 1000
								// and now 4700 gives an age of 3700, so the lock is removed. A
								// current time earlier than the touch time also counts as expired,
								// and 60L keeps the product in long arithmetic.
								long lockAgeInSeconds = currentTime - lockLastTouched;
								removeOldLock = (currentTime < lockLastTouched) || (lockAgeInSeconds > lockExpirationMinutes * 60L);
							}
							catch
							{
								// If we failed to parse a time then remove the lock
								removeOldLock = true;
							}
							if (removeOldLock)
							{
								// Unlock deletes the file, so the caller sees the device as free.
								Unlock();
								address = String.Empty;
							}
						}
					}
                }    
                Log.Debug("Exiting DeviceLock.LockAddress with address=" + address);           
                return address;
            }
        }

        /// <summary>
        /// True when the device has no lock or is locked by exactly this address (ordinal
        /// comparison). When it is free and the caller is not "local", it also removes
        /// /rw/firmware/cl and /rw/firmware/ct first; the result of that batch is ignored.
        /// </summary>
        public bool IsAvailbleToMe(string address)
        {
            string lockAddress = LockAddress;
			if ((lockAddress == String.Empty) && (address != "local"))
			{
				List<string> commands = new List<string>();
				commands.Add("rm /rw/firmware/cl");
				commands.Add("rm /rw/firmware/ct");
				List<string> response;
				commandDelegate(commands, out response);
			}
            return (lockAddress == String.Empty ) || ( lockAddress == address );
        }

        public bool Lock(string address, bool allowLockTakeOver = false)
        {
            Log.Debug("Entering DeviceLock.Lock with address=" + address);
            bool lockSuccessful = false;
            // With allowLockTakeOver the availability check, and the stale-lock clean-up inside
            // it, is skipped and any current owner is overwritten.
            if (allowLockTakeOver || IsAvailbleToMe(address))
            {
                List<string> commands = new List<string>();
                // The address is quoted before it reaches the shell. The first write replaces the
                // lock file; the second appends a timestamped entry to a log.
                commands.Add("echo " + ShellQuote(address) + " > " + lockFile);
                commands.Add("echo " + ShellQuote(address + " " + DateTime.Now.ToString()) + " >> /rw/firmware/locks.log");
                commands.Add("echo $?");
                List<string> lockResult;
                // Loop until the lock is properly set.
                int linesRead = 0;
                int retVal = -1;
                // Keeps retrying until the delegate returns 0 and some output, so true is returned
                // only after the write is acknowledged, and the call does not return while the
                // delegate keeps failing.
                while (linesRead == 0  ||  retVal != 0)
                {
                    retVal = commandDelegate(commands, out lockResult);
                    linesRead = lockResult.Count;
                }
                lockSuccessful = true;
            }
            Log.Debug("Exiting DeviceLock.Lock with lockSuccessful=" + lockSuccessful.ToString());
            return lockSuccessful;
        }

        public void Unlock()
        {
            Log.Debug("Entering DeviceLock.Unlock");
            List<string> commandResult;
            // Loop in case for some unknown reason the file does not get removed.
            int linesRead = 0;
            int retVal = -1;
            List<string> commands = new List<string>();
            // If /tmp/FTP_pid exists and pgrep finds processes in the session named by that id,
            // that process is killed; otherwise a message is echoed. This runs before the lock
            // file is removed.
            commands.Add("if [ -f /tmp/FTP_pid ]; then if [ $(pgrep -s $(cat /tmp/FTP_pid)) ]; then kill $(cat /tmp/FTP_pid); else echo 'This process is not running'; fi; else echo '/tmp/FTP_pid does not exist'; fi");
            commands.Add("rm " + lockFile);
            // sync flushes the removal to storage before the status line is echoed.
            commands.Add("sync");
            commands.Add("echo $?");

            // Loop until the unlock is successful
            while (linesRead == 0 || retVal != 0)
            {
                retVal = commandDelegate(commands, out commandResult);
                linesRead = commandResult.Count;
            }
            Log.Debug("Exiting DeviceLock.Unlock");
        }

        // Wraps a value in single quotes so the shell takes it literally
        private static string ShellQuote(string value)
        {
            // A value of it's becomes 'it'\''s': each embedded quote closes the quoted run, adds
            // an escaped quote and reopens it; null becomes ''.
            return "'" + (value ?? String.Empty).Replace("'", "'\\''") + "'";
        }
    }
}
