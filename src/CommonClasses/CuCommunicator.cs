/*
 * Wraps the native fta device library behind one shared object that both issues commands to the CU
 * and polls for its replies. Commands such as requestFile, requestDir and sendFileToDevice return
 * at once, and their results arrive later as event codes. A half-second timer drains those codes
 * from FtaDevice.fta_getEvent and uses them to update the cached connection flag, directory list
 * and received file. It then hands each code and its argument to the delegate given at creation.
 * The vid and pid passed to initCuCom are kept so the library can be restarted from inside the
 * event loop, and callers read cached results through the read-only properties once the matching
 * event has been forwarded.
 */
using System;
using System.Timers;
using System.Threading;
using System.IO;

namespace CommonClasses
{
    public class CuCommunicator
    {
        private static CuCommunicator instance = null;  // static refer to same instance across invokations.
        private static readonly object padlock = new object();  // needed to make sure no more than one thread creates an instance at the same time.
        /// <summary>
        /// Elapsed runs on thread-pool threads, so without this lock a slow tick could overlap the
        /// next one and two loops would pull events at the same time.
        /// </summary>
        private readonly object eventLock = new object();  // needed to make sure no more than one tick handles events at the same time.
        private System.Timers.Timer eventTick;  // used to poll event codes for updating stuff.
        /// <summary>
        /// Called once per event, on the timer's thread, after the cached state for that event has
        /// been updated.
        /// </summary>
        private EventRecieveDelegate _eventRecieveDelegate;  

        /// <summary>
        /// Set only when the native request call succeeds, and used by handleFileRecieve as the
        /// size of the receive buffer, so it must match the length asked for in the last successful
        /// request.
        /// </summary>
        private int requestedLength;  // number of expected bytes when getting file.
        /// <summary>
        /// Changed only by the USB link and unlink events in EventTickHandler; sendFileToDevice
        /// refuses to send while it is false.
        /// </summary>
        private bool _usbConnected;  // true if connected.
        private string _latestDirList;  // filled with the last dir list content.
        private FtaDevice.CUFileInformation[] _latestCuFiles;  // filled with the last CU file system.
        private CUFileItem _latestCuFileItem;
        /// <summary>
        /// Stored by initCuCom so a restart event can reinitialise the library with the same
        /// values.
        /// </summary>
        private string vid, pid;

        public bool usbConnected
        {
            get { return _usbConnected; }
        }

        /// <summary>
        /// Replaced as a whole on each directory event; a failed directory read yields an empty
        /// array here.
        /// </summary>
        public FtaDevice.CUFileInformation[] latestCuFiles
        {
            get { return _latestCuFiles; }
        }

        public string latestDirList
        {
            get { return _latestDirList; }
        }

        /// <summary>
        /// Returns a copy of the struct, so a value the caller holds does not change when a later
        /// file arrives.
        /// </summary>
        public CUFileItem latestCuFileItem
        {
            get { return _latestCuFileItem; }
        }

        /// <summary>
        /// Private so instances come only from getInstance; the timer starts polling here, before
        /// initCuCom has been called.
        /// </summary>
        private CuCommunicator(EventRecieveDelegate eventRecieveDelegate)
        {
            _eventRecieveDelegate = eventRecieveDelegate;

            //Instansiate event tick and start it.
            eventTick = new System.Timers.Timer();
            eventTick.Elapsed += EventTickHandler;  // handled by EventTickHandler call.
            eventTick.Interval = 500;  // test for event each half second (miliseconds).
            eventTick.Enabled = true;
        }

        // Returns the single shared instance, creating it on first use.
        public static CuCommunicator getInstance(EventRecieveDelegate eventRecieveDelegate)
        {
            lock (padlock)
                {
                    // Only the first call's delegate is stored; later calls get the same instance
                    // and their delegate argument is ignored.
                    if (instance == null)
                    {
                        instance = new CuCommunicator(eventRecieveDelegate);
                    }
                    return instance;
                }
        }

        public void stopEventHandler()
        {
            // Stops new ticks from starting; a tick already inside the event loop still finishes
            // draining.
            eventTick.Enabled = false;
        }

        public void startEventHandler()
        {
            eventTick.Enabled = true;
        }

        /// <summary>
        /// Returns the library's init result unchanged, and keeps vid and pid for the restart path
        /// in EventTickHandler.
        /// </summary>
        public int initCuCom(string _vid, string _pid)
        {
            vid = _vid;
            pid = _pid;

            return FtaDevice.fta_init(vid.ToCharArray(), pid.ToCharArray());
        }

        public void exitCuCom()
        {
            FtaDevice.fta_exit();
        }

        public void reprogramDevice(int programmingDeviceNum, string programmingTargetFileName)
        {
            FtaDevice.fta_reprogram(programmingDeviceNum, programmingTargetFileName);
        }

        public void rebootCu()
        {
            FtaDevice.fta_rebootCU();
        }

        public bool deleteFile(string fName)
        {
            return FtaDevice.fta_deleteFiles(fName);
        }

        //Sets the desired file and number of bytes to be requested.
        public void requestFile(int len, string fName)
        {
            // If the request is refused, the previous length stays, so a later receive still uses
            // the old size.
            if (FtaDevice.fta_requestFile(len, fName))
            {
                requestedLength = len;
            }
        }

        //Set desired file and default number of bytes to be requested. Should match shadow file length.
        public void requestFile(string fName)
        {
            // Uses the fixed 1000000-byte size from FtaDevice.FILE_SIZE as both the request length
            // and the expected length.
            if (FtaDevice.fta_requestFile(FtaDevice.FILE_SIZE, fName))
            {
                requestedLength = FtaDevice.FILE_SIZE;
            }
        }

        public void requestDir()
        {
            FtaDevice.fta_requestDir();
        }

        public bool sendFileToDevice(string fName, string targetFname)
        {
            // Sends the file unpacked.
            return sendFileToDevice(fName, targetFname, false);
        }

        //Used to send a file to the CU. fName specifies local file, targetName is the name on the CU.
        public bool sendFileToDevice(string fName, string targetFname, bool packed)
        {
            // Returns false without opening the file while no USB link event has been seen.
            if (!_usbConnected)
            {
                return false;
            }

            FileStream fStream;

            try
            {
                // Only a missing directory or file gives false; other open errors, such as access
                // being denied, propagate to the caller.
                fStream = File.OpenRead(fName);
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (FileNotFoundException)
            {
                return false;
            }

            BinaryReader reader = new BinaryReader(fStream);

            // The length is cast to int and the whole file is read into memory before anything is
            // sent.
            int fileLength = (int)fStream.Length;
            byte[] data = reader.ReadBytes(fileLength);

            reader.Close();
            fStream.Close();

            // packed chooses the native S19 packing call instead of the plain transfer; both take
            // the raw file bytes and their count.
            if (packed == false)
            {
                FtaDevice.fta_putFile(data, fileLength, targetFname);
            }
            else
            {
                FtaDevice.fta_packS19PutFile(data, fileLength, targetFname);
            }

            // True means the bytes were handed to the library; the bool the native call returns is
            // not looked at.
            return true;
        }

        public bool requestDirtyFlags()
        {
            return FtaDevice.fta_requestDirtyFlags();
        }

        //Recieves file from CU.
        private void handleFileRecieve()
        {
            byte[] byteBuffer;
            string nameBuffer;

            // On failure the cached item keeps the previously received file.
            if (!FtaDevice.fta_getFile(out byteBuffer, out nameBuffer, requestedLength))
            {
                return;
            }

            // The fields are set on the stored struct itself, so latestCuFileItem returns the new
            // name and data from here on.
            this._latestCuFileItem.fileName = nameBuffer;
            this._latestCuFileItem.data = byteBuffer;
        }

        //Fires when event timer ticks.
        private void EventTickHandler(object sender, EventArgs eArgs)
        {
            int arg = 0;
            int eType;

            // Drains every pending event in one tick, stopping when fta_getEvent returns 0
            // (FTA_NONE).
            lock (eventLock)
            {
                while ((eType = FtaDevice.fta_getEvent(out arg)) != 0)
                {
                    switch (eType)
                    {
                        case FtaDevice.FTA_FILE_RECVD:
                            handleFileRecieve();
                            break;
                        case FtaDevice.FTA_DIR_RECVD:
                            // Replaces the cached file array and, through the ref argument, the
                            // raw directory text.
                            _latestCuFiles = FtaDevice.fta_getDir(ref _latestDirList);
                            break;
                        case FtaDevice.FTA_USB_LINKED:
                            this._usbConnected = true;
                            break;
                        case FtaDevice.FTA_USB_UNLINKED:
                            this._usbConnected = false;
                            break;
                        // The restart runs under eventLock and relies on initCuCom having stored
                        // vid and pid earlier; the init result is dropped.
                        case FtaDevice.FTA_KILL_AND_RESURRECT:
                            this.exitCuCom();
                            this.initCuCom(vid, pid);
                            break;
                        // These codes change no cached state here; they only reach the delegate
                        // below.
                        case FtaDevice.FTA_FILE_SENT:
                        case FtaDevice.FTA_FILE_DELETED:
                        case FtaDevice.FTA_REPROGRAM_SENT:
                        case FtaDevice.FTA_FLASH_PROGRESS:
                        case FtaDevice.FTA_FILE_SEND_PROGRESS:
                        case FtaDevice.FTA_PARSE_PROGRESS:
                        case FtaDevice.FTA_SYSINFO_UPDATED:
                        case FtaDevice.FTA_REBOOT_CU_SENT:
                        case FtaDevice.FTA_DIRTY_FLAGS_RECVD:
                        case FtaDevice.FTA_FILES_DELETED:
                        case FtaDevice.FTA_ERR_FILE_SEND:
                        case FtaDevice.FTA_ERR_FILE_RECV:
                        case FtaDevice.FTA_ERR_DIR_RECV:
                        case FtaDevice.FTA_ERR_FILE_DELETE:
                        case FtaDevice.FTA_ERR_FILE_BUF_TOO_SMALL:
                        case FtaDevice.FTA_ERR_REPROGRAM:
                        case FtaDevice.FTA_ERR_FLASH_PROGRESS:
                        case FtaDevice.FTA_ERR_ERROR_LOGGED:
                        case FtaDevice.FTA_ERR_FILE_CRC:
                        case FtaDevice.FTA_ERR_FILE_LENGTH:
                        case FtaDevice.FTA_ERR_NO_SUCH_FILE:
                        case FtaDevice.FTA_ERR_REBOOT_CU:
                        case FtaDevice.FTA_ERR_GET_DIRTY_FLAGS:
                        default:
                            break;
                    }

                    // Every code, including those handled above, is forwarded after its state
                    // update, so the delegate can read the refreshed properties.
                    _eventRecieveDelegate(eType, arg);
                }
            }
        }
    }

    /// <summary>
    /// Filled in place by handleFileRecieve; holds the name and payload of the last received file.
    /// </summary>
    public struct CUFileItem
    {
        public string fileName;
        public byte[] data;
    }

    /// <summary>
    /// ev is an FtaDevice event code and arg is the integer that fta_getEvent returned with it.
    /// </summary>
    public delegate void EventRecieveDelegate(int ev, int arg);
}
