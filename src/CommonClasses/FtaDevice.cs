/*
 * Declares the event codes, byte positions and sizes of the fta device protocol and binds the
 * native fta.dll functions. Where a native call fills a raw buffer, a managed wrapper is added.
 * fta_getFile and fta_getDir allocate the buffer, let the library write into it, then parse fixed
 * fields and delimiters into either a payload with its file name or an array of directory entries.
 * The event constants returned by fta_getEvent are what CuCommunicator switches on, and FILE_SIZE
 * and the directory sizes set the buffer lengths that request and receive calls must agree on. The
 * static dirListValid flag is cleared when a directory is requested and set when a reply is
 * decoded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonClasses
{
    public class FtaDevice
    {
        /// <summary>
        /// Event codes returned by fta_getEvent; 0 means no event is pending and ends the polling
        /// loop in CuCommunicator.
        /// </summary>
        public const int FTA_NONE = 0;
        public const int FTA_FILE_RECVD = 1;
        public const int FTA_FILE_SENT = 2;
        public const int FTA_DIR_RECVD = 3;
        public const int FTA_FILE_DELETED = 4;
        public const int FTA_REPROGRAM_SENT = 5;
        public const int FTA_FLASH_PROGRESS = 6;
        public const int FTA_FILE_SEND_PROGRESS = 7;
        public const int FTA_PARSE_PROGRESS = 8;
        public const int FTA_SYSINFO_UPDATED = 9;
        public const int FTA_USB_LINKED = 10;
        public const int FTA_USB_UNLINKED = 11;
        public const int FTA_REBOOT_CU_SENT = 12;
        public const int FTA_DIRTY_FLAGS_RECVD = 13;
        public const int FTA_KILL_AND_RESURRECT = 14;
        public const int FTA_FILES_DELETED = 15;
        /// <summary>
        /// Error events start at 20, leaving 16 to 19 unassigned.
        /// </summary>
        public const int FTA_ERR_FILE_SEND = 20;
        public const int FTA_ERR_FILE_RECV = 21;
        public const int FTA_ERR_DIR_RECV = 22;
        public const int FTA_ERR_FILE_DELETE = 23;
        public const int FTA_ERR_FILE_BUF_TOO_SMALL = 24;
        public const int FTA_ERR_REPROGRAM = 25;
        public const int FTA_ERR_FLASH_PROGRESS = 26;
        public const int FTA_ERR_ERROR_LOGGED = 27;
        public const int FTA_ERR_FILE_CRC = 28;
        public const int FTA_ERR_FILE_LENGTH = 29;
        public const int FTA_ERR_NO_SUCH_FILE = 30;
        public const int FTA_ERR_REBOOT_CU = 31;
        public const int FTA_ERR_GET_DIRTY_FLAGS = 32;
        /// <summary>
        /// Offsets in a received file buffer as fta_getFile reads them: a 10-character length field
        /// at 0, a 10-character CRC field at 11 and the name from 22, with one unread byte after
        /// each field.
        /// </summary>
        public const int FTA_FILE_BUF_FLEN_POS = 0;
        public const int FTA_FILE_BUF_CRC_POS = 11;
        public const int FTA_FILE_BUF_FNAME_POS = 22;
        public const int FTA_DIR_ENTRY_LENGTH = 71; //70+1 for c-string ending / 48 was 45	
        public const int FTA_FILE_ENTRY_LENGTH = 71; // should be the same as DIR_ENTRY_LENGTH	
        /// <summary>
        /// Directory and file data use the same characters: ':' ends an entry and '|' separates the
        /// size, CRC and name inside a directory entry.
        /// </summary>
        public const char FTA_DIR_SEGMENT_DELIM = '|';
        public const char FTA_DIR_ENTRY_DELIM = ':';
        public const char FTA_FILE_SEGMENT_DELIM = '|';
        public const char FTA_FILE_ENTRY_DELIM = ':';	
        public const int FTA_FILE_PROGRESS_STEPS = 10;
        public const int FTA_FLASH_PROGRESS_STEPS = 10;
        public const int FTA_FLASH_PROGRESS_ERR1 = 11;
        public const int FTA_FP_ERR_BOOT_PROG_TOO_BIG = 12;
        public const int FTA_FP_ERR_BOOT_PARSE = 13;
        public const int FTA_FP_ERR_BOOT_MEM_ALLOC = 14;
        public const int FTA_FP_ERR_BOOT_INVALID_FILE = 15;
        public const int FTA_FP_ERR_CU_MEM_ALLOC = 16;
        public const int FTA_FP_ERR_CU_FLASH_CREATE = 17;
        public const int FTA_FP_ERR_CU_PARSE = 18;
        public const int FTA_FP_ERR_CU_INVALID_FILE = 19;
        public const int FTA_FP_ERR_CU_FILE_NOT_FOUND = 20;
        public const int FTA_FP_ERR_OD_CONN_TMO = 21;
        public const int FTA_FP_ERR_OD_UNKN_TARGET = 22;
        public const int FTA_FP_ERR_OD_MFACT_ID = 23;
        public const int FTA_FP_ERR_OD_DEVICE_ID = 24;
        public const int FTA_FP_ERR_OD_ERASE = 25;
        public const int FTA_FP_ERR_OD_IN_RECORD = 26;
        public const int FTA_FP_ERR_OD_FLASH = 27;
        public const int FTA_FP_ERR_OD_ODD_RECORD = 28;
        public const int FTA_FP_ERR_OD_UNKN_RESP = 29;
        public const int FTA_FP_ERR_MCK_CAN_RW = 30;
        public const int FTA_FP_ERR_MCK_READ_LIMIT = 31;
        public const int FTA_FP_ERR_MCK_RETRY_LIMIT = 32;
        public const int FTA_FP_ERR_MCK_WR_VERIFICATION = 33;
        public const int FTA_FP_ERR_MCK_UNKN_RECORD = 34;
        /// <summary>
        /// Device numbers passed to fta_reprogram.
        /// </summary>
        public const int FTA_REPROG_CU = 0;
        public const int FTA_REPROG_LOD = 1;
        public const int FTA_REPROG_MCK = 2;
        public const int FTA_REPROG_BOOT = 3;	
        /// <summary>
        /// Times FTA_DIR_ENTRY_LENGTH this gives the 3195-byte directory buffer (45 * 71).
        /// </summary>
        public const int FTA_MAX_DIR_ENTRIES = 45;	
        public const int FTA_PROGRESS_TYPE_PARSE = 0;
        public const int FTA_PROGRESS_TYPE_FLASH = 1;	
        public const int FTA_DIRTY_SYSINFO = 1;
        public const int FTA_DIRTY_FILESYS = 2;
        public const int FTA_STATUS_LOG = 0;
        public const int FTA_STATUS_NO_SUCH_FILE = 1;
        public const int FTA_STATUS_SPONTANEOUS_FLASH_STARTING = 2;
        public const int FTA_STATUS_FILE_PUT_FINISHED = 3;
        public const int FTA_STATUS_FILE_NOT_ACCEPTED = 4;
        public const int FTA_STATUS_FILE_FLASH_FINISHED = 5;
        public const int FTA_STATUS_FILE_DELETE_FINISHED = 6;
        public const int FTA_STATUS_STR_MAX_LEN = 56;
        /// <summary>
        /// Evaluates to 47 (56 - 9).
        /// </summary>
        public const int FTA_FNAME_MAX_LEN = (FTA_STATUS_STR_MAX_LEN - 9);
        public const int FTA_MOD_ADLER = 65521; //prime less than 2^16	
        public const int FTA_FILE_FLASH_TIMEOUT_MS = 20000;
        public const int FTA_FILE_FLASH_TIMEOUT_TRIES = 1;	
        /// <summary>
        /// Byte offsets within device packets; several share a value because they belong to
        /// different packet types.
        /// </summary>
        public const int FTA_D_CMD_POS = 0; //carries the main command
        public const int FTA_D_CMD_SUB_POS = 1; //some commands have unsigned char subcommands in pos1
        public const int FTA_D_CMD_CNT_POS = 2; //all packets sent to the device have a count position	
        public const int FTA_D_DIR_FLEN_POS = 2; //length of file
        public const int FTA_D_DIR_CRC_POS = 6;
        public const int FTA_D_DIR_FNAME_POS = 10;
        public const int FTA_D_DIR_NUM_CHUNKS_POS = 2;	
        public const int FTA_D_FILE_FLEN_POS = 3; //length of file
        public const int FTA_D_FILE_CRC_POS = 2; //position of byte0 in file length
        public const int FTA_D_FILE_FNAME_POS = 7;	
        public const int FTA_D_FILE_GET_FNAME_POS = 3; //need that name length tag for that extra security...
        public const int FTA_D_FILE_CHUNK_POS = 2; //position of data bytes
        public const int FTA_D_DEL_FNAME_POS = 2;
        public const int FTA_D_PROGRESS_POS = 2;
        public const int FTA_D_PROGRESS_TYPE_POS = 3;
        public const int FTA_D_REPROG_SW_POS = 3;
        public const int FTA_D_REPROG_FNAME_POS = 4;
        public const int FTA_D_STATUS_CODE_POS = 2;
        public const int FTA_D_STATUS_STR_POS = 3;
        public const int FTA_D_DIRTY_SYSINFO_POS = 2;
        public const int FTA_D_DIRTY_FILESYS_POS = 3;
        public const int FTA_D_HSHAKE_HAS_BEEN_FLASHED_POS = 2; // check to see if device has been flashed for real.	
        public const int FTA_MAX_DIR_TRIES = 100;

        public const int FTA_MAX_FILE_TRIES = 100;

        public const int FTA_MAX_FLASH_PROGRESS_TRIES = 100;
        public const int FTA_MAX_DIRTY_FLAG_TRIES = 100;
        public const int FTA_FILE_CHUNK_SIZE = 58;

        public const char FTA_FILE_PUT = (char)0x31;
        public const char FTA_FILE_CHUNK = (char)0x32;
        public const char FTA_FILE_END = (char)0x33;
        public const char FTA_DIR_GET = (char)0x34;
        public const char FTA_DIR_START = (char)0x35;
        public const char FTA_DIR_ENTRY = (char)0x36;
        public const char FTA_DIR_END = (char)0x37;
        public const char FTA_FILE_GET = (char)0x38;
        public const char FTA_FILE_DELETE = (char)0x39;
        public const char FTA_REPROGRAM = (char)0x41;
        public const char FTA_GET_FLASH_PROGRESS = (char)0x42;
        public const char FTA_DEVICE_STATUS = (char)0x43;
        public const char FTA_FILE_PUT_PACKED_S19 = (char)0x44;
        public const char FTA_CU_REBOOT = (char)0x45;
        public const char FTA_GET_DIRTY_FLAGS = (char)0x46;
        public const char FTA_HANDSHAKE = (char)0x47;
        public const char FTA_FILE_DELETE_NO_FLASH = (char)0x48;

        /// <summary>
        /// Default receive buffer size in bytes, used by the request overloads that take no length.
        /// </summary>
        public const int FILE_SIZE = 1000000;

        //---------------------------Globals
        public static bool dirListValid = false;

		#region Imports from fta.dll

		[DllImport("fta.dll")]
		public static extern int fta_init(char[] vid, char[] pid);
		
		[DllImport("fta.dll")]
		public static extern void fta_exit();
		
		[DllImport("fta.dll")]
		public static extern bool fta_putFile(byte[] data_in, int len, string fName);
		
		[DllImport("fta.dll")]
		public static extern bool fta_packS19PutFile(byte[] data_in, int len, string fName);
		
		/// <summary>
		/// Imported with a leading underscore so the managed wrapper below can use the native name;
		/// passing a ref to element 0 of a byte array gives the library the address of that array's
		/// storage to fill with len bytes.
		/// </summary>
		[DllImport("fta.dll", EntryPoint = "fta_getFile")]
		public static extern bool _fta_getFile(ref byte data_out, int len);
		
		/// <summary>
		/// fta_requestDir passes 3195 here, the same size fta_getDir later allocates.
		/// </summary>
		[DllImport("fta.dll", EntryPoint = "fta_requestDir")]
		public static extern bool _fta_requestDir(int len);
		
		[DllImport("fta.dll")]
		public static extern bool fta_requestFile(int len, string fName);
		
		[DllImport("fta.dll")]
		public static extern bool fta_reprogram(int device, string fName);
		
		[DllImport("fta.dll", EntryPoint = "fta_getDir")]
		public static extern bool _fta_getDir(ref byte data_out, int len);
		
		/// <summary>
		/// fta_getEvent supplies a one-byte dummy for p_out; the event argument comes back through
		/// int_out.
		/// </summary>
		[DllImport("fta.dll", EntryPoint = "fta_getEvent")]
		public static extern int _fta_getEvent(ref byte p_out, ref int int_out);
		
		[DllImport("fta.dll")]
		public static extern bool fta_requestFlashProgress();
		
		[DllImport("fta.dll")]
		public static extern bool fta_rebootCU();
		
		[DllImport("fta.dll")]
		public static extern bool fta_deleteFiles(string fName);
		
		[DllImport("fta.dll")]
		public static extern bool fta_requestDirtyFlags();
		
		#endregion

		/// <summary>
		/// Recieve file from CU
		/// </summary>
        public static bool fta_getFile(out byte[] data_out, out string fName, int len)
        {
            int fname_pos = 0;
            // The buffer must hold the whole reply (header fields, name, delimiter and payload);
            // len comes from the earlier request.
            byte[] buffer = new byte[len];
            char[] crcBuffer = new char[10];
            char[] flenBuffer = new char[10];
            // Names longer than 48 bytes are cut at 48 characters.
            char[] fnameBuffer = new char[48];
            bool ret = _fta_getFile(ref buffer[0], len);

            // On this failure the outputs are a one-byte array and an empty name; the later
            // failures return an empty array and keep the parsed name.
            if (!ret)
            {
                data_out = new byte[1];
                fName = "";
                return false;
            }

            int i;

            // Copies the length field as characters, one byte per char.
            for (i = 0; i < 10; i++)
            {
                flenBuffer[i] = (char)buffer[FTA_FILE_BUF_FLEN_POS + i];
            }

            for (i = 0; i < 10; i++)
            {
                crcBuffer[i] = (char)buffer[FTA_FILE_BUF_CRC_POS + i];
            }

            fname_pos = FTA_FILE_BUF_FNAME_POS;

            // Reads the name until the ':' delimiter or 48 bytes, whichever comes first.
            for (i = 0; i < 48; i++)
            {
                if (buffer[fname_pos] == FTA_FILE_ENTRY_DELIM)
                {
                    break;
                }

                fnameBuffer[i] = (char)buffer[fname_pos];
                fname_pos++;
            }

            // Steps past the delimiter so fname_pos points at the first payload byte: a name
            // 'a.txt' at 22 to 26 with ':' at 27 gives a payload starting at 28.
            fname_pos++;

            fName = new string(fnameBuffer);
            // Unfilled slots of fnameBuffer are '\0' and are trimmed from both ends.
            fName = fName.Trim(new char[1] { (char)0 });

            int bufferLen = 0;

            try
            {
                // The ten characters must form a valid integer, e.g. '0000000005' gives 5; any
                // parse error returns false with an empty payload.
                bufferLen = int.Parse(new string(flenBuffer));
            }
            catch (Exception)
            {
                data_out = new byte[0];

                return false;
            }

            // Rejects a header length that would run past the buffer, e.g. 10 bytes claimed at
            // offset 28 in a 30-byte buffer (28 + 10 > 30).
            if (fname_pos + bufferLen > buffer.Length)
            {
                data_out = new byte[0];

                return false;
            }

            data_out = new byte[bufferLen];

            // Copies exactly bufferLen bytes; anything after them in the buffer is dropped.
            for (i = 0; i < bufferLen; i++)
            {
                data_out[i] = buffer[fname_pos];
                fname_pos++;
            }

            return ret;
        }

        /// <summary>
        /// Request CU directory and return relevant information
        /// </summary>
        /// <returns></returns>
        public static bool fta_requestDir()
        {
            // Cleared before the request so the flag stays false until fta_getDir decodes a reply.
            dirListValid = false;
            return _fta_requestDir(FTA_MAX_DIR_ENTRIES * FTA_DIR_ENTRY_LENGTH);
        }
                
        /// <summary>
        /// Get file from CU. Reads only first 1 MB of file if lenght of file is uknown. 
        /// </summary>
        /// <param name="fName">Name of file</param>
        /// <returns></returns>
        public static bool fta_requestFile(string fName)
        {
            // The same 1000000-byte size that CuCommunicator.requestFile(string) records as its
            // expected length.
            return fta_requestFile(FILE_SIZE, fName); //1M
        }

		/// <summary>
		/// list of files in folder
		/// </summary>
        public struct CUFileInformation
        {
            /// <summary>
            /// size and crc are 0 when their text fails to parse.
            /// </summary>
            public String fileName;
            public int size;
            public int crc;
        }		
		
		/// <summary>
		/// Recieve directory from CU
		/// </summary>
        public static CUFileInformation[] fta_getDir(ref string outString)
        {
            // The same 3195-byte size given to the native request, so the reply fits.
            byte[] byteArray = new byte[FTA_MAX_DIR_ENTRIES * FTA_DIR_ENTRY_LENGTH];
            bool ret = _fta_getDir(ref byteArray[0], FTA_MAX_DIR_ENTRIES * FTA_DIR_ENTRY_LENGTH);

            if (ret)
            {
                System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

                // Decoded as ASCII, with the zero bytes after the listing trimmed off the end.
                outString = encoding.GetString(byteArray).TrimEnd(new char[1] { '\0' });

                dirListValid = true;

            	// Each entry ends with ':', so the last split piece is the text after the final
            	// delimiter and is skipped: '120|4567|a.txt:30|89|b.bin:' gives two entries, and
            	// an empty listing splits into one piece and yields an empty array.
            	string[] files = outString.Split(new char[1] { FTA_DIR_ENTRY_DELIM });
                CUFileInformation[] fileArray;
                fileArray = new CUFileInformation[files.Length - 1];
                
				for(int i = 0; i < files.Length - 1; i++){
                    // Segments are size, CRC and name in that order, so '120|4567|a.txt' gives
                    // size 120, crc 4567 and name 'a.txt'.
                    string[] fileData = files[i].Split(new char[1] { FTA_DIR_SEGMENT_DELIM });
                    fileArray[i].fileName = fileData[2];
                    
					if (!int.TryParse(fileData[0], out fileArray[i].size)) { // Returns whether string was parsed.
						fileArray[i].size = 0;
					}
					
                    if (!int.TryParse(fileData[1], out fileArray[i].crc)) {
						fileArray[i].crc = 0;
					}
                }

                return fileArray;
            }

            else
            {
                // On failure outString and dirListValid are left as they were.
                return new CUFileInformation[0];
            }
        }
        
		/// <summary>
		/// Returns type of incoming event, and an argument. Used by events recieved during data transfer.
		/// </summary>
		public static int fta_getEvent(out int arg){
			// The native call needs a byte reference, so a one-byte array supplies it; arg is
			// zeroed first so it reads 0 if the library does not set it.
			byte[] _dummy = new byte[1];
			arg = 0;
            return _fta_getEvent(ref _dummy[0], ref arg);
		}
    }
}
