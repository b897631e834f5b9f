// Stand-in for the card terminal maker's SDK (RBA_SDK.dll): the connection settings and the two
// handler types the library hands to the SDK.
namespace RBA_SDK
{
    public delegate void PinPadMessageHandler(MESSAGE_ID messageId);

    public delegate void DisconnectHandler();

    public class SETTINGS_RS232
    {
        public string ComPort;
        public uint AutoDetect;
    }

    public class SETTINGS_COMMUNICATION
    {
        public uint interface_id;
        public SETTINGS_RS232 rs232_config;
    }

    public class SETTINGS_COMM_TIMEOUTS
    {
        public uint ReceiveTimeout;
        public uint SendTimeout;
        public uint ConnectTimeout;
    }
}
