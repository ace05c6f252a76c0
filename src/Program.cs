/*
 * Walks a user through a one-time console check that an Android device answers over adb. Main
 * fetches a test image if it is absent and lists devices; if that passes, PushTestFile copies the
 * image to the device's /sdcard. If the push passes, CheckRecoveryDrivers reboots into recovery
 * and lists devices again; on success it reboots back, leaves an empty marker file and starts the
 * flasher executable. Each stage runs only after the one before it passes, and waits for Enter
 * first. A failed stage prints a hint, waits for Enter and ends the chain; a failed image download
 * is logged instead of stopping setup.
 */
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
            // The image is fetched only when absent, so later runs reuse the copy in the working
            // directory that PushTestFile pushes by the same relative name.
            if (File.Exists("delete_me.png") == false)
            {
                WebClient wb = new WebClient();

                try
                {
                    wb.DownloadFile("https://downloads.example/Desktop%20Flasher/Delete_me.png", "delete_me.png");
                }
                catch (SystemException e)
                {
                    // A download failure is written to Urgent.txt, replacing any earlier log, and
                    // setup carries on without the image.
                    TextWriter urgent = new StreamWriter("Urgent.txt");
                    urgent.WriteLine(e.ToString());
                    urgent.Close();
                }
            }
            Console.WriteLine("Thanks for using Dekstop Flasher.  Let's run through a first time configuration to make sure everything is properly configured.  Please connect your device and enable USB debuggining. Hit enter when you're ready.");
            Console.ReadLine();
            Console.WriteLine("Detecting Device...");
            Thread.Sleep(3 * 1000);
            // Running adb through cmd /C makes the process end when adb returns, and redirecting
            // its output lets the listing be read here instead of shown.
            Process adbDevices = new Process();
            adbDevices.StartInfo.FileName = "cmd.exe.";
            adbDevices.StartInfo.Arguments = " /C adb devices";
            adbDevices.StartInfo.UseShellExecute = false;
            adbDevices.StartInfo.CreateNoWindow = true;
            adbDevices.StartInfo.RedirectStandardError = true;
            adbDevices.StartInfo.RedirectStandardOutput = true;
            adbDevices.Start();
            // ReadToEnd blocks until adb closes its output, so the whole listing is in hand before
            // the tab test.
            string output = adbDevices.StandardOutput.ReadToEnd();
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
            adbDevices.WaitForExit();
            adbDevices.Close();
        }

        /// <summary>
        /// Runs only after Main's device check has passed; CheckRecoveryDrivers runs only if the push
        /// succeeds.
        /// </summary>
        static void PushTestFile()
        {
            // The push goes through a batch file in the working directory, rewritten on every run
            // and then started directly by its file name.
            var pushBatch = new StreamWriter("push.bat");
            pushBatch.WriteLine("adb push delete_me.png /sdcard/");
            pushBatch.Close();
             Process push = new Process();
             push.StartInfo.FileName = "push.bat";
             push.StartInfo.UseShellExecute = false;
             push.StartInfo.CreateNoWindow = true;
             push.StartInfo.RedirectStandardError = true;
             push.StartInfo.RedirectStandardOutput = true;
             push.Start();
             // Only standard error is read and tested. The push counts as successful only when
             // that text holds "bytes", so any other text, or an empty stream, takes the failure
             // branch.
             string pushReport = push.StandardError.ReadToEnd();
             push.WaitForExit();
             push.Close();
             if (pushReport.Contains("bytes"))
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
        /// <summary>
        /// Reboots the device into recovery and repeats Main's device listing there. A listed
        /// device leads to the reboot back and the hand-off to the flasher; otherwise the user is
        /// sent to the driver help page.
        /// </summary>
        static void CheckRecoveryDrivers()
        {
            bool deviceListed;
            string output;

            Process rebootToRecovery = new Process();
            rebootToRecovery.StartInfo.FileName = "cmd.exe.";
            rebootToRecovery.StartInfo.Arguments = " /C adb reboot recovery";
            rebootToRecovery.StartInfo.UseShellExecute = false;
            rebootToRecovery.StartInfo.CreateNoWindow = true;
            rebootToRecovery.StartInfo.RedirectStandardError = true;
            rebootToRecovery.StartInfo.RedirectStandardOutput = true;
            // The user's Enter press is what marks the device as being in recovery; the reboot
            // process is waited on and closed after it.
            rebootToRecovery.Start();
            Console.WriteLine("Hit enter when your device is booted into recovery.");
            Console.ReadLine();
            rebootToRecovery.WaitForExit();
            rebootToRecovery.Close();
            // The two-second pause comes after both the user's Enter and the reboot command's
            // exit, just before the second listing.
            Thread.Sleep(2 *1000);
            Process adbDevices = new Process();
            adbDevices.StartInfo.FileName = "cmd.exe.";
            adbDevices.StartInfo.Arguments = " /C adb devices";
            adbDevices.StartInfo.UseShellExecute = false;
            adbDevices.StartInfo.CreateNoWindow = true;
            adbDevices.StartInfo.RedirectStandardError = true;
            adbDevices.StartInfo.RedirectStandardOutput = true;
            adbDevices.Start();
            output = adbDevices.StandardOutput.ReadToEnd();
            // Uses the same device-line test as Main.
            deviceListed = output.Contains("\t");
            adbDevices.WaitForExit();
            adbDevices.Close();
            if (deviceListed == true)
            {
                Console.WriteLine("Great! Everything is setup and working, you're ready to use Desktop Rom Flasher.  I will reboot your phone back into android when you're ready...");
                Console.ReadLine();
                Process rebootToAndroid = new Process();
                rebootToAndroid.StartInfo.FileName = "cmd.exe.";
                rebootToAndroid.StartInfo.Arguments = " /C adb reboot";
                rebootToAndroid.StartInfo.UseShellExecute = false;
                rebootToAndroid.StartInfo.CreateNoWindow = true;
                rebootToAndroid.StartInfo.RedirectStandardError = true;
                rebootToAndroid.StartInfo.RedirectStandardOutput = true;
                rebootToAndroid.Start();
                rebootToAndroid.WaitForExit();
                rebootToAndroid.Close();
                // Opening and at once closing the writer leaves invalid.txt empty, creating it or
                // clearing an existing one; only its presence is set here.
                TextWriter invalid = new StreamWriter("invalid.txt");
                invalid.Close();
                // The flasher is started by a relative name and not waited on, so this program
                // ends right after launching it.
                System.Diagnostics.Process.Start("Desktop Flasher.exe");

                
                
            }
            else
            {
                Console.WriteLine("I can't seem to detect your device.  You might not have the adb drivers installed to work in recovery mode.  It's an easy fix though, I'll take you to a link where you can download and install the necessary drivers.");
                Console.ReadLine();
                // The help page address goes to Process.Start and nothing is retried; setup must
                // be run again once the drivers are in place.
                System.Diagnostics.Process.Start("http://forum.xda-developers.com/showthread.php?t=1379875");
                              
            }
        
        
        
        }
    }
}
