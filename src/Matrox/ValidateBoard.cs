/*
 * Decides whether the board's operating system is in test mode by running two shell checks through
 * a CommandDelegate: whether partition mmcblk0p3 is writable, and whether the serial getty on
 * ttyS0 is enabled. Initialize, which the constructor calls, runs both checks and caches their
 * results in fields. IsMeOSInTestMode combines the two results with OR and stores the answer in
 * returnMode, which PrintInfo reports. PrintInfo therefore shows false for test mode until
 * IsMeOSInTestMode is called after the latest Initialize.
 */
using Matrox;
using System;
using System.Collections.Generic;
using System.Linq;




namespace Matrox
{
    public class ValidateBoard
    {
        bool returnMode;
        bool enabledPort;
        bool PartitionOpenWrite;
        CommandDelegate commandDelegate;

        public ValidateBoard(CommandDelegate commandDelegate)
        {
            this.commandDelegate=commandDelegate;
            Initialize();
        }

        public void Initialize()
        {
            returnMode = false;
            MainPartition();
            PortEnabled();
        }

        public bool IsMeOSInTestMode()
        {
            returnMode = PartitionOpenWrite || enabledPort;
            return returnMode;
        }

        public void PrintInfo()
        {
            Console.WriteLine("========================     ");
            Console.WriteLine("Main Partition Open: " + PartitionOpenWrite.ToString());
            Console.WriteLine("Enabled_Port: " + enabledPort.ToString());
            Console.WriteLine("Meos in Test Mode: " + returnMode.ToString());
            Console.WriteLine("========================     ");
        }

        /// <summary>
        /// Find out what is the status of the mmcblk0p3 (read/write or just read)
        /// </summary>
        bool MainPartition()
        {
            string commandChekingTheMainPartition = "mount | head -n 1 ";
            PartitionOpenWrite = false;
            List<string> response = GetInfoCommand(commandChekingTheMainPartition);
            // Only the first line of mount output is checked, and an empty response makes
            // response[0] throw. The "rw" test is a plain substring match on that whole line.
            if (response[0].Contains("/dev/mmcblk0p3"))
            {
                if (response[0].Contains("rw"))
                {
                    PartitionOpenWrite = true;
                }
                else
                {
                    PartitionOpenWrite = false;
                }
            }
            else if (response[0].Contains("/dev/mmcblk0p1"))
            {
                // When mmcblk0p1 is listed first, the third space-separated field of the mmcblk0p3
                // mount line gives its mount point, and the etc/fstab listing under that mount
                // point is checked.
                response = GetInfoCommand("mount | grep /dev/mmcblk0p3 | cut -d ' ' -f3");
                if(response.Count() != 0)
                {
                    List<string> fstabListing = GetInfoCommand("ls -lrt " + QuoteForShell(response[0] + "/etc/fstab"));
                    // This is true only when the ls -l text contains /etc/fstab.rw, as in the
                    // target that ls -l shows after "->" for a symbolic link.
                    if (fstabListing[0].Contains("/etc/fstab.rw"))
                    {
                        PartitionOpenWrite = true;
                    }
                    else
                    {
                        PartitionOpenWrite = false;
                    }
                }
                else
                {
                    // When mmcblk0p3 is not mounted, it is mounted on a temporary directory for
                    // the check, then unmounted and the directory removed.
                    response = GetInfoCommand("mkdir /tmp/mmcblk0p3 ; mount /dev/mmcblk0p3 /tmp/mmcblk0p3 ; ls -lrt /tmp/mmcblk0p3/etc/fstab ");
                    if(response[0].Contains("/etc/fstab.rw"))
                    {
						PartitionOpenWrite = true;
					}
					else
						PartitionOpenWrite = false;
                    GetInfoCommand("umount /tmp/mmcblk0p3/ ; rm -rf /tmp/mmcblk0p3/ ");
                }
                
            }
            // If the first mount line names neither partition, the result stays false.
            return PartitionOpenWrite;
        }

        /// <summary>
        /// Whether MeOS is enabled in ttyS0
        /// </summary>
        bool PortEnabled()
        {
            string commandGrepEnabledPort = "systemctl status serial-getty@ttyS0.service | cat ";
            enabledPort = false;
            List<string> response = GetInfoCommand(commandGrepEnabledPort);
            foreach (string res in response)
            {
                // Any line containing "enabled;", such as the unit state in the Loaded line, sets
                // the flag.
                if (res.Contains("enabled;"))
                {
                    enabledPort = true;
                }
                
            }
            return enabledPort;
        }
        
        List<string> GetInfoCommand(string command)
        {
            List<string> response;
            List<string> commands = new List<string>();
            commands.Add(command);
            // The delegate's return code is ignored; only the output lines are returned.
            commandDelegate.RunCommands(commands, out response);
            return response;
        }

        static string QuoteForShell(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }



    }
}
