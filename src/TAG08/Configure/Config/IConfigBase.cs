using System;
using System.Collections.Generic;
using System.Linq;
using WXJ.SerialPort;

namespace TAG08.Configure.Config
{
    /// <summary>
    /// 配置参数接入服务器
    /// </summary>
    public abstract class IConfigBase
    {
        /// <summary>
        /// 串口收到的数据解析处理
        /// </summary>
        /// <param name="data"></param>
        public abstract void Analysis(string data);

        /// <summary>
        /// 读取全部配置信息
        /// </summary>
        public abstract void ReadConfig();

        /// <summary>
        /// 读取指定的参数
        /// </summary>
        /// <param name="commandID">指令ID</param>
        public abstract void ReadConfig(string commandID);

        /// <summary>
        /// 写入指令
        /// </summary>
        /// <param name="command">指令数据</param>
        public abstract void WriteConfig(Model.Command command);

        /// <summary>
        /// 设备控制指令
        /// </summary>
        public List<Model.Command> CommandList { get; set; }

        /// <summary>
        /// 设备通讯密码
        /// </summary>
        public string Password{get;set;}

        /// <summary>
        /// 根据ID查找Command
        /// </summary>
        /// <param name="commandId"></param>
        /// <returns></returns>
        public Model.Command GetCommand(string commandId)
        {
            try
            {
                // Returns the first command with this ID. An unknown ID, or a CommandList that is
                // still null, ends in the catch and returns null instead of throwing.
                return CommandList.Where(a => a.CommandID == commandId).First();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
