/*
 * Drives the single CuCommunicator through one delegate, Receive, which queues each event code and
 * argument for WaitFor to drain. The constructor runs before every Fact: it rewrites the 27-byte
 * temp file, restarts event delivery, drops stale events and links with fixed vid and pid, so
 * every test starts linked. Receive also counts how many of its calls run at once, and slowFor
 * slows each call down. The first test uses these to check that a slow delegate is never called
 * again while a call is still running.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using CommonClasses;
using Xunit;

namespace Tests
{
    // CuCommunicator is one instance per process: its tests stay in this one class, which xunit runs in sequence.
    public class CuCommunicatorTests
    {
        /// <summary>
        /// Arguments are kept because some tests check them, such as flash progress, dirty flags
        /// and reprogram error codes.
        /// </summary>
        private static readonly BlockingCollection<(int ev, int arg)> events = new BlockingCollection<(int ev, int arg)>();
        private static readonly CuCommunicator cu = CuCommunicator.getInstance(Receive);
        private static int slowFor;  // milliseconds the delegate takes with each event, as a slow caller's does
        private static int handling, mostAtOnce;  // delegate calls under way, and the most that ever were at once
        /// <summary>
        /// 27 bytes, and 0x969F0AC6 read as a signed int is -1767961914, the form expected in the
        /// listing.
        /// </summary>
        private static readonly byte[] content = Encoding.ASCII.GetBytes("WikipediaWikipediaWikipedia");  // Adler-32 0x969F0AC6
        private static readonly string local = Path.GetTempFileName();  // the file sent to the CU

        public CuCommunicatorTests()
        {
            File.WriteAllBytes(local, content);
            // Delivery must be on before linking, because the first test stops it and the WaitFor
            // below needs FTA_USB_LINKED to reach Receive.
            cu.startEventHandler();
            // Empties the queue without waiting, so an event left by an earlier test can't satisfy
            // this test's WaitFor.
            while (events.TryTake(out _)) { }
            cu.initCuCom("04d8", "000a");
            WaitFor(FtaDevice.FTA_USB_LINKED);
        }

        private static void Receive(int ev, int arg)
        {
            // mostAtOnce keeps the peak of handling; it stays 1 while calls never overlap.
            int now = Interlocked.Increment(ref handling);
            mostAtOnce = System.Math.Max(mostAtOnce, now);
            Thread.Sleep(slowFor);
            events.Add((ev, arg));
            Interlocked.Decrement(ref handling);
        }

        // Returns the argument of the next event of this type that the 500 ms poll hands to the delegate.
        private static int WaitFor(int ev)
        {
            // Each take waits up to 5000 ms afresh; events of other codes are dropped.
            while (events.TryTake(out var e, 5000))
            {
                if (e.ev == ev)
                {
                    return e.arg;
                }
            }
            throw new Xunit.Sdk.XunitException("no event " + ev + " reached the delegate");
        }

        private static void Send(string target)
        {
            Assert.True(cu.sendFileToDevice(local, target));
            WaitFor(FtaDevice.FTA_FILE_SENT);
        }

        [Fact]
        public void Connect_LinksUntilExit_AndEventsWaitWhileTheHandlerIsStopped()
        {
            Assert.True(cu.usbConnected);
            cu.stopEventHandler();
            Thread.Sleep(600);  // a poll that had started runs to its end
            cu.requestDir();
            // While delivery is stopped, no event reaches Receive within 1.5 s. After the restart,
            // the held FTA_DIR_RECVD still arrives, so the event was kept rather than lost.
            Assert.False(events.TryTake(out _, 1500));
            cu.startEventHandler();
            WaitFor(FtaDevice.FTA_DIR_RECVD);

            slowFor = 1200;  // longer than two ticks: the next tick must not hand on the second event meanwhile
            cu.rebootCu();
            cu.rebootCu();
            WaitFor(FtaDevice.FTA_REBOOT_CU_SENT);
            WaitFor(FtaDevice.FTA_REBOOT_CU_SENT);
            // slowFor is static, so it is reset before later tests run.
            slowFor = 0;
            // Each of the two calls sleeps 1200 ms. An overlap would have raised handling, and
            // with it mostAtOnce, to 2.
            Assert.Equal(1, mostAtOnce);

            cu.exitCuCom();
            WaitFor(FtaDevice.FTA_USB_UNLINKED);
            Assert.False(cu.usbConnected);
            // Once unlinked, a send is refused.
            Assert.False(cu.sendFileToDevice(local, "unlinked.txt"));
        }

        [Fact]
        public void SendFileToDevice_SendsPlainAndPacked_AndRefusesAMissingLocalFile()
        {
            Assert.True(cu.sendFileToDevice(local, "plain.bin"));
            WaitFor(FtaDevice.FTA_FILE_SENT);
            Assert.True(cu.sendFileToDevice(local, "packed.s19", true));
            WaitFor(FtaDevice.FTA_FILE_SENT);

            // Neither refusal raises an event, so none is awaited.
            Assert.False(cu.sendFileToDevice(local + ".missing", "missing.txt"));
            Assert.False(cu.sendFileToDevice("/no/such/folder/file", "missing.txt"));
        }

        [Fact]
        public void RequestDir_ListsNameSizeAndCrc()
        {
            Send("list.txt");
            cu.requestDir();
            WaitFor(FtaDevice.FTA_DIR_RECVD);

            FtaDevice.CUFileInformation file = Assert.Single(cu.latestCuFiles, f => f.fileName == "list.txt");
            Assert.Equal(27, file.size);
            Assert.Equal(unchecked((int)0x969F0AC6), file.crc);
            // Listing entries read size|crc|name: with the crc as signed decimal.
            Assert.Contains("27|-1767961914|list.txt:", cu.latestDirList);
        }

        [Fact]
        public void RequestFile_FetchesNameAndData_WithinTheLength_OrReportsNoSuchFile()
        {
            Send("fetch.txt");
            cu.requestFile("fetch.txt");
            WaitFor(FtaDevice.FTA_FILE_RECVD);
            Assert.Equal("fetch.txt", cu.latestCuFileItem.fileName);
            Assert.Equal(content, cu.latestCuFileItem.data);

            Send("short.txt");
            cu.requestFile(58, "short.txt");  // the 59 bytes of header and data don't fit
            WaitFor(FtaDevice.FTA_FILE_RECVD);
            // The fetch still raises FTA_FILE_RECVD, but latestCuFileItem keeps the earlier
            // fetch.txt.
            Assert.Equal("fetch.txt", cu.latestCuFileItem.fileName);
            cu.requestFile(59, "short.txt");
            WaitFor(FtaDevice.FTA_FILE_RECVD);
            Assert.Equal("short.txt", cu.latestCuFileItem.fileName);

            cu.requestFile("nothing.txt");
            WaitFor(FtaDevice.FTA_ERR_NO_SUCH_FILE);
        }

        [Fact]
        public void DeleteFile_RemovesItFromTheListing_OrReportsAnError()
        {
            Send("delete.txt");
            Assert.True(cu.deleteFile("delete.txt"));
            WaitFor(FtaDevice.FTA_FILES_DELETED);
            cu.requestDir();
            WaitFor(FtaDevice.FTA_DIR_RECVD);
            Assert.DoesNotContain(cu.latestCuFiles, f => f.fileName == "delete.txt");

            // Deleting the same name again reports FTA_ERR_FILE_DELETE instead.
            cu.deleteFile("delete.txt");
            WaitFor(FtaDevice.FTA_ERR_FILE_DELETE);
        }

        [Fact]
        public void ReprogramDevice_FlashesAFileOfTheCu_OrReportsItMissing()
        {
            Send("firmware.s19");
            cu.reprogramDevice(FtaDevice.FTA_REPROG_CU, "firmware.s19");
            WaitFor(FtaDevice.FTA_REPROGRAM_SENT);
            // A progress argument equal to FTA_FLASH_PROGRESS_STEPS means flashing is complete.
            // Asking again gives the same value.
            Assert.Equal(FtaDevice.FTA_FLASH_PROGRESS_STEPS, WaitFor(FtaDevice.FTA_FLASH_PROGRESS));
            Assert.True(FtaDevice.fta_requestFlashProgress());
            Assert.Equal(FtaDevice.FTA_FLASH_PROGRESS_STEPS, WaitFor(FtaDevice.FTA_FLASH_PROGRESS));

            cu.reprogramDevice(FtaDevice.FTA_REPROG_LOD, "missing.s19");
            // The reason comes as the argument of FTA_ERR_REPROGRAM.
            Assert.Equal(FtaDevice.FTA_FP_ERR_CU_FILE_NOT_FOUND, WaitFor(FtaDevice.FTA_ERR_REPROGRAM));
        }

        [Fact]
        public void RebootCu_IsSent()
        {
            cu.rebootCu();
            WaitFor(FtaDevice.FTA_REBOOT_CU_SENT);
        }

        [Fact]
        public void RequestDirtyFlags_TellsOfChangedFilesOnce()
        {
            Send("dirty.txt");
            Assert.True(cu.requestDirtyFlags());
            Assert.Equal(FtaDevice.FTA_DIRTY_FILESYS, WaitFor(FtaDevice.FTA_DIRTY_FLAGS_RECVD));
            cu.requestDirtyFlags();
            // The second request gives 0, so reading the flags clears them.
            Assert.Equal(0, WaitFor(FtaDevice.FTA_DIRTY_FLAGS_RECVD));
        }
    }
}
