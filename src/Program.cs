using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace First_time_config
{
    class Program
    {
        static void Main(string[] args)
        {
            // The test file is downloaded only once; a failed download is logged to Urgent.txt and
            // the run continues, so the later push fails with no file to send.
            if (File.Exists("delete_me.png") == false)
            {
                WebClient wb = new WebClient();

                try
                {
                    wb.DownloadFile("https://downloads.example/Desktop%20Flasher/Delete_me.png", "delete_me.png");
                }
                catch (SystemException e)
                {
                    // Urgent.txt is overwritten each time, keeping only the most recent download
                    // error.
                    TextWriter invalidz = new StreamWriter("Urgent.txt");
                    invalidz.WriteLine(e.ToString());
                    invalidz.Close();
                }
            }
            Console.WriteLine("Thanks for using Dekstop Flasher.  Let's run through a first time configuration to make sure everything is properly configured.  Please connect your device and enable USB debuggining. Hit enter when you're ready.");
            Console.ReadLine();
            Console.WriteLine("Detecting Device...");
            Thread.Sleep(3 * 1000);
            Process instance4 = new Process();
            instance4.StartInfo.FileName = "cmd.exe.";
            instance4.StartInfo.Arguments = " /C adb devices";
            instance4.StartInfo.UseShellExecute = false;
            instance4.StartInfo.CreateNoWindow = true;
            instance4.StartInfo.RedirectStandardError = true;
            instance4.StartInfo.RedirectStandardOutput = true;
            instance4.Start();
            string output = instance4.StandardOutput.ReadToEnd();
            // adb lists each attached device as its serial and state split by a tab; its header and
            // daemon start-up messages hold no tab.
            bool deviceListed = output.Contains("\t");
            if (deviceListed == true)
            {
                Console.WriteLine("Great, I detected your device.  Now I'm going to push a small test file to your /sdcard directory.  Hit enter when you're ready..");
                Console.ReadLine();
                PushTestFile();
            }
            else
            {
                Console.WriteLine("I can't detect your device.  Please enable USB debugging, and make sure your drivers are properly installed.");
                Console.ReadLine();
            }

            // Standard output was already read to the end, so this wait returns once adb exits; it
            // runs only after the user has finished the whole chain started from PushTestFile.
            instance4.WaitForExit();
            instance4.Close();
        }

        /// <summary>
        /// Runs only after Main's device check has passed; CheckRecoveryDrivers runs only if the push
        /// succeeds.
        /// </summary>
        static void PushTestFile()
        {
            // The push goes through a one-line batch file rather than cmd.exe /C; push.bat is
            // overwritten on every run and is never deleted.
            var sd = string.Format("adb push delete_me.png /sdcard/");
            var invalid4 = new StreamWriter("push.bat");
            invalid4.WriteLine(sd);
            invalid4.Close();
             Process iinstance4 = new Process();
             iinstance4.StartInfo.FileName = "push.bat";
             iinstance4.StartInfo.UseShellExecute = false;
             iinstance4.StartInfo.CreateNoWindow = true;
             iinstance4.StartInfo.RedirectStandardError = true;
             iinstance4.StartInfo.RedirectStandardOutput = true;
             iinstance4.Start();
             // adb push reports its transfer summary on standard error, not standard output, so
             // success is judged by the word "bytes" appearing there.
             string bo = iinstance4.StandardError.ReadToEnd();
             iinstance4.WaitForExit();
             iinstance4.Close();
             if (bo.Contains("bytes"))
             {
                Console.WriteLine("Success! Alright last test.  I'm going to see if you have the adb drivers installed for recovery mode.  I'm going to reboot your device into recovery.  Hit enter when you're ready.");
                Console.ReadLine();
                CheckRecoveryDrivers();               
             }
             else
             {
                 Console.WriteLine("I wasn't able to push the test file to your device. Is it a read only direcory?");
                 Console.ReadLine();
             }


        }
        static void CheckRecoveryDrivers()
        {
            bool deviceListed;
            string output;

            Process instance1 = new Process();
            instance1.StartInfo.FileName = "cmd.exe.";
            instance1.StartInfo.Arguments = " /C adb reboot recovery";
            instance1.StartInfo.UseShellExecute = false;
            instance1.StartInfo.CreateNoWindow = true;
            instance1.StartInfo.RedirectStandardError = true;
            instance1.StartInfo.RedirectStandardOutput = true;
            // The user's Enter press is what marks the device as being in recovery; the reboot
            // process is waited on and closed after it.
            instance1.Start();
            Console.WriteLine("Hit enter when your device is booted into recovery.");
            Console.ReadLine();
            instance1.WaitForExit();
            instance1.Close();
            // A two-second pause gives adb time to see the device again after the user confirms
            // recovery is up.
            Thread.Sleep(2 *1000);
            Process instance4 = new Process();
            instance4.StartInfo.FileName = "cmd.exe.";
            instance4.StartInfo.Arguments = " /C adb devices";
            instance4.StartInfo.UseShellExecute = false;
            instance4.StartInfo.CreateNoWindow = true;
            instance4.StartInfo.RedirectStandardError = true;
            instance4.StartInfo.RedirectStandardOutput = true;
            instance4.Start();
            output = instance4.StandardOutput.ReadToEnd();
            // Uses the same device-line test as Main.
            deviceListed = output.Contains("\t");
            instance4.WaitForExit();
            instance4.Close();
            if (deviceListed == true)
            {
                Console.WriteLine("Great! Everything is setup and working, you're ready to use Desktop Rom Flasher.  I will reboot your phone back into android when you're ready...");
                Console.ReadLine();
                Process instance2 = new Process();
                instance2.StartInfo.FileName = "cmd.exe.";
                instance2.StartInfo.Arguments = " /C adb reboot";
                instance2.StartInfo.UseShellExecute = false;
                instance2.StartInfo.CreateNoWindow = true;
                instance2.StartInfo.RedirectStandardError = true;
                instance2.StartInfo.RedirectStandardOutput = true;
                instance2.Start();
                instance2.WaitForExit();
                instance2.Close();
                // Creates an empty invalid.txt just before the main tool starts; only the file's
                // presence carries meaning, since nothing is written to it.
                TextWriter invalid = new StreamWriter("invalid.txt");
                invalid.Close();
                System.Diagnostics.Process.Start("Desktop Flasher.exe");

                
                
            }
            else
            {
                Console.WriteLine("I can't seem to detect your device.  You might not have the adb drivers installed to work in recovery mode.  It's an easy fix though, I'll take you to a link where you can download and install the necessary drivers.");
                Console.ReadLine();
                // Passing a URL to Process.Start opens it with the system's default browser.
                System.Diagnostics.Process.Start("http://forum.xda-developers.com/showthread.php?t=1379875");
                              
            }
        
        
        
        }
    }
}
