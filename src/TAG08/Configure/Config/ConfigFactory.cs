/*
 * Maps a device type name to its configuration protocol: only "TAG08" yields an instance, and any
 * other name returns null.
 */
namespace TAG08.Configure.Config
{
    public class ConfigFactory
    {
        /// <summary>
        /// 根据类型实例化对应的设备
        /// </summary>
        public static IConfigBase GetConfigInstantiation(string typeName, WXJ.SerialPort.SerialPortServer serialPort, IConfigListener listener)
        {
            if (typeName == "TAG08")
                return new Protocol.TAG08(serialPort, listener);

            return null;
        }
    }
}
