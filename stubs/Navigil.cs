// Stand-in for the vendor's Pocket HID binding (Navigil): the members ConnectedPocket calls, answering
// from PocketDevice. Raw data replies go to the registered callback on the command channel.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

public enum NVGHID_CHANNEL_E
{
    NVGHID_CHANNEL_COMMAND,
    NVGHID_CHANNEL_STREAMING
}

public static class Navigil
{
    public delegate void RegisterEventCallbackDelegate(IntPtr pCallbackData, int nEvent);

    public delegate void RegisterRawDataCallbackDelegate(IntPtr pCallbackData, byte u8Channel, IntPtr pData, int nDataLength);

    public enum NVGHID_EVENT_CALLBACK_E
    {
        NVGHID_EVENT_CONNECTED,
        NVGHID_EVENT_DISCONNECTED,
        NVGHID_EVENT_CONN_LOST,
        NVGHID_EVENT_REPROG_FW_DONE_OK,
        NVGHID_EVENT_REPROG_FW_DONE_FAILED,
        NVGHID_EVENT_WRT_FROM_FILE_OK,
        NVGHID_EVENT_WRT_FROM_FILE_FAILED,
        NVGHID_EVENT_READ_TO_FILE_OK,
        NVGHID_EVENT_READ_TO_FILE_FAILED,
        NVGHID_EVENT_REPROG_BL_DONE_OK,
        NVGHID_EVENT_REPROG_BL_DONE_FAILED,
        NVGHID_EVENT_CALLBACK_MOTN_SENSR_DATA_UPDT
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct tsOsalMsgHeader
    {
        public ushort u16MsgId;
        public ushort u16Source;
        public ushort u16Destination;
        public ushort u16SizeofOsalMsg;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct tsOsalMsg
    {
        public tsOsalMsgHeader sHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] au8Payload;
    }

    /// <summary>The header written before landmark data (address 0x70580000, data at 0x70580032).</summary>
    public static readonly byte[] LD_HEADER = new byte[0x32];

    private static string _serial;
    private static IntPtr _callbackData;
    private static RegisterRawDataCallbackDelegate _rawDataCallback;
    private static DateTime _reprogramStarted = DateTime.MaxValue;
    // The device takes one command at a time: each command runs once the one sent before it is answered.
    private static readonly object _commandLock = new object();
    private static Task _lastCommand = Task.FromResult(0);

    public static bool Init()
    {
        return true;
    }

    public static int NVGHID_Connect(int vid, int pid, string serial)
    {
        // The caller passes the serial number widened to UTF-16 bytes; the zero bytes are dropped.
        // No device answers to an empty serial number: the connect fails with a nonzero status.
        if (serial.Replace("\0", "") == "")
        {
            return 1;
        }
        _serial = serial.Replace("\0", "");
        return 0;
    }

    public static int NVGHID_Disconnect()
    {
        return 0;
    }

    public static void NVGHID_RegisterCallbackData(IntPtr pCallbackData)
    {
        _callbackData = pCallbackData;
    }

    public static void NVGHID_RegisterRawDataCallback(RegisterRawDataCallbackDelegate callback)
    {
        _rawDataCallback = callback;
    }

    public static int SendRawData(string command)
    {
        string serial = _serial;
        RegisterRawDataCallbackDelegate callback = _rawDataCallback;
        lock (_commandLock)
        {
            _lastCommand = _lastCommand.ContinueWith(previous =>
            {
                byte[] reply = Encoding.UTF8.GetBytes(PocketDevice.Execute(serial, command) + Environment.NewLine);
                IntPtr data = Marshal.AllocHGlobal(reply.Length);
                try
                {
                    Marshal.Copy(reply, 0, data, reply.Length);
                    if (callback != null)
                    {
                        callback(_callbackData, (byte)NVGHID_CHANNEL_E.NVGHID_CHANNEL_COMMAND, data, reply.Length);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(data);
                }
            });
        }
        return 0;
    }

    public static int NVGHID_ReprogramFirmware(StringBuilder filePath, bool bootloader)
    {
        _reprogramStarted = DateTime.Now;
        return 0;
    }

    /// <summary>The programming progress in percent: it climbs to 100 within two seconds of a reprogram.</summary>
    public static int NVGHID_GetStatus()
    {
        double elapsed = (DateTime.Now - _reprogramStarted).TotalMilliseconds;
        return elapsed < 0 ? 0 : (int)Math.Min(100, elapsed / 20);
    }
}
