/*
 * Reads vid and pid from the INI file named by the first argument, links to the CU, then sends,
 * lists and fetches back the second argument's file before unlinking. Each step issues one request
 * and blocks in Await until OnEvent, the delegate given to getInstance, has queued the matching
 * event code. The latest* properties are read only after their event has been awaited. Missing INI
 * keys or a failed send end with exit code 1, and an event that never comes ends with a
 * TimeoutException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using CommonClasses;
using Ini;

namespace Example
{
    // Usage: Example <settings.ini> <local file>
    // Connects to the CU with the INI's vid and pid, sends the file, lists the CU's files and fetches the file back.
    class Program
    {
        /// <summary>
        /// Shared by OnEvent, which adds to it, and Main, which takes from it through Await; only
        /// event codes are kept.
        /// </summary>
        static readonly BlockingCollection<int> events = new BlockingCollection<int>();

        static void OnEvent(int ev, int arg)
        {
            Trace.Message("event " + ev + ", argument " + arg);
            events.Add(ev);
        }

        // Waits, ten seconds at most, until the delegate has received this event.
        static void Await(int ev)
        {
            int received;
            // Each TryTake waits up to 10000 ms afresh, so the limit counts from the last event
            // taken, and events of other codes are dropped.
            while (events.TryTake(out received, 10000))
            {
                if (received == ev)
                {
                    return;
                }
            }
            throw new TimeoutException("No event " + ev + " from the CU");
        }

        static int Main(string[] args)
        {
            IniFile settings = new IniFile(args[0]);
            string vid, pid;
            try
            {
                // Passing true makes a missing key throw rather than return IniFile.undefined.
                vid = settings.IniReadValue("usb", "vid", true);
                pid = settings.IniReadValue("usb", "pid", true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            CuCommunicator cu = CuCommunicator.getInstance(OnEvent);
            cu.initCuCom(vid, pid);
            Await(FtaDevice.FTA_USB_LINKED);
            Console.WriteLine("Connected: " + cu.usbConnected);

            // The bare file name is used on the CU, so requestFile(name) fetches the same file
            // back.
            string name = Path.GetFileName(args[1]);
            if (!cu.sendFileToDevice(args[1], name))
            {
                Console.WriteLine("Cannot send " + args[1]);
                return 1;
            }
            Await(FtaDevice.FTA_FILE_SENT);

            cu.requestDir();
            Await(FtaDevice.FTA_DIR_RECVD);
            foreach (FtaDevice.CUFileInformation file in cu.latestCuFiles)
            {
                Console.WriteLine(file.fileName + ": " + file.size + " bytes, crc " + file.crc);
            }

            cu.requestFile(name);
            Await(FtaDevice.FTA_FILE_RECVD);
            Console.WriteLine("Fetched " + cu.latestCuFileItem.fileName + ": " + cu.latestCuFileItem.data.Length + " bytes");

            cu.exitCuCom();
            Await(FtaDevice.FTA_USB_UNLINKED);
            return 0;
        }
    }
}
