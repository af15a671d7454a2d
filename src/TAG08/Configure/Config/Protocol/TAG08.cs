/*
 * Configures a TAG08-type device over a serial port. ReadConfig and WriteConfig send a text
 * command and record which command is pending in Status and CommandID. Analysis receives incoming
 * serial text, collects it in a buffer and parses it once a complete reply is seen. Read replies
 * become "*ID,...#" command strings, stored on the matching CommandList entries and passed to the
 * listener through OnReadConfig. Write replies are checked by AnalysisStatus and reported through
 * OnWriteConfig. A send must come before the reply it expects, because Analysis reads the text
 * according to the Status and CommandID that the send set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using WXJ.SerialPort;

namespace TAG08.Configure.Config.Protocol
{
    public class TAG08 : IConfigBase
    {
        /// <summary>
        /// Port used for every read and write request; its Write result decides whether a request
        /// counts as pending.
        /// </summary>
        SerialPortServer _SerialPort = null;
        /// <summary>
        /// Optional receiver of results; every callback site checks it for null, so with a null
        /// listener no notification is made.
        /// </summary>
        IConfigListener _Listener = null;

        /// <summary>
        /// 状态
        /// </summary>
        public int Status { get; private set; }
        /// <summary>
        /// 用来判断命令回执对应的命令
        /// </summary>
        public string CommandID { get; private set; }
        /// <summary>
        /// Keeps serial text across Analysis calls, because a reply may arrive in several chunks;
        /// it is cleared by each send and after each handled reply.
        /// </summary>
        private StringBuilder _Buffer = new StringBuilder();

        /// <summary>
        /// Status 0 means nothing is pending, so Analysis only clears the buffer once it sees "CMD
        /// OK". LoadCommand runs here so GetCommand can find entries before any read.
        /// </summary>
        public TAG08(SerialPortServer serialPort, IConfigListener listener)
        {
            _SerialPort = serialPort;
            _Listener = listener;
            Status = 0;
            LoadCommand();
        }

        /// <summary>
        /// Called with each received chunk of serial text; the parsers and AnalysisStatus all read
        /// the shared buffer rather than this argument.
        /// </summary>
        public override void Analysis(string data)
        {
            // Locks the instance so chunks from concurrent calls are appended and parsed one at a
            // time; the send methods do not take this lock.
            lock (this)
            {
                _Buffer.Append(data);

                // Without "CMD OK" the reply is not complete yet, so the text stays buffered for
                // the next call.
                if (_Buffer.ToString().Contains("CMD OK") == false)
                    return;

                if (Status == 1)
                {
                    // During a read, a "CMD:" header after the last "CMD OK" means another block
                    // has started and not finished, so parsing waits; for "...CMD:1...CMD
                    // OK\r\nCMD:2..." it waits, while with no "CMD:" at all LastIndexOf gives -1
                    // and parsing goes ahead.
                    if (_Buffer.ToString().LastIndexOf("CMD OK") < _Buffer.ToString().LastIndexOf("CMD:"))
                        return;

                    // A full read "DE" runs every parser below, each picking its own "CMD:n" block
                    // out of the same buffer; a single read runs only the parser whose ID matches,
                    // so an ID with no branch here, such as "00" or "06", parses nothing before
                    // the buffer is cleared.
                    if (CommandID == "DE") //全部参数读取
                    {
                        Analysis_00();
                    }
                    // These are separate ifs, not else-if, so for "DE" every parser runs and the
                    // listener receives the OnReadConfig callbacks in this order.
                    if (CommandID == "01" || CommandID == "DE")
                        Analysis_01();
                    if (CommandID == "02" || CommandID == "DE")
                        Analysis_02();
                    if (CommandID == "03" || CommandID == "DE")
                        Analysis_03();
                    if (CommandID == "04" || CommandID == "DE")
                        Analysis_04();
                    if (CommandID == "07" || CommandID == "DE")
                        Analysis_07();
                    if (CommandID == "08" || CommandID == "DE")
                        Analysis_08();
                    if (CommandID == "09" || CommandID == "DE")
                        Analysis_09();
                    if (CommandID == "35" || CommandID == "DE")
                        Analysis_35();
                    if (CommandID == "36" || CommandID == "DE")
                        Analysis_36();
                    if (CommandID == "40" || CommandID == "DE")
                        Analysis_40();
                    if (CommandID == "41" || CommandID == "DE")
                        Analysis_41();
                    // For ID "41", a read that gets this far is also reported to the listener as a
                    // successful write, after Analysis_41 has reported the read.
                    if (CommandID == "41" && _Listener != null)
                        _Listener.OnWriteConfig(CommandID, true, null);
                }
                else if (Status == 2)
                {
                    // During a write the reply is only checked for confirmation; CommandList is
                    // left unchanged.
                    AnalysisStatus();
                }

                // Reached only after a reply was handled, or when Status is 0, so a partial reply
                // is never discarded here; Status and CommandID keep the values from the last
                // send.
                _Buffer.Clear();
            }
        }

        public override void ReadConfig()
        {
            // Clearing first stops leftover text from an earlier reply being parsed as part of
            // this one.
            _Buffer.Clear();
            // Status and CommandID change only after a successful send; on failure the listener
            // gets OnReadConfig with a null command and the previous state stays.
            if (_SerialPort.Write("#DE"))
            {
                Status = 1;
                // "DE" is the value Analysis checks to run every parser.
                CommandID = "DE";
            }
            else
            {
                if (_Listener != null)
                    _Listener.OnReadConfig("DE", null);
            }

        }

        public override void ReadConfig(string commandID)
        {
            _Buffer.Clear();
            // The single-parameter request is "#D5" followed by the ID, e.g. "03" sends "#D503";
            // Analysis later dispatches on the same ID.
            if (_SerialPort.Write("#D5" + commandID))
            {
                Status = 1;
                CommandID = commandID;
            }
            else
            {
                if (_Listener != null)
                    _Listener.OnReadConfig(commandID, null);
            }
        }

        /// <summary>
        /// Sends CommandContent exactly as stored, so a "*ID,...#" string filled in by a read can
        /// be edited and written back; a null command throws NullReferenceException before anything
        /// is sent.
        /// </summary>
        public override void WriteConfig(Model.Command command)
        {
            _Buffer.Clear();
            if (_SerialPort.Write(command.CommandContent))
            {
                Status = 2;
                // AnalysisStatus uses this ID to recognise the confirmation for this write.
                CommandID = command.CommandID;
            }
            else
            {
                // A failed send reports status false with no data and leaves Status unchanged.
                if (_Listener != null)
                    _Listener.OnWriteConfig(command.CommandID, false, null);
            }
        }

        /// <summary>
        /// Builds 13 entries with ID 1 to 13, in insertion order, and empty content; the parsers
        /// later fill in content on these same objects, so callers holding them see the read
        /// values. There is no "05" entry, and IDs checked in AnalysisStatus such as "DQ" have no
        /// entry.
        /// </summary>
        private void LoadCommand()
        {
            CommandList = new List<Model.Command>();
            int index = 1;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "00" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "01" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "02" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "03" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "04" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "06" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "07" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "08" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "09" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "35" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "36" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "40" });
            index++;
            CommandList.Add(new Model.Command() { ID = index, CommandID = "41" });
            index++;
        }

        /// <summary>
        /// 解析全部配置指令返回值 00
        /// </summary>
        private void Analysis_00()
        {
            // Each parser has its own try, so an exception in one block is logged and the
            // remaining parsers of a "DE" read still run.
            try
            {
                // Returns silently when the block is absent, so the listener gets no OnReadConfig
                // for this ID.
                if (_Buffer.ToString().Contains("CMD:0") == false)
                    return;
                string data = _Buffer.ToString();
                // Drops everything before the block header, so labels belonging to earlier blocks
                // cannot be matched below.
                data = data.Substring(data.IndexOf("CMD:0"));
                //读取命令
                Model.Command commandRead = GetCommand("00");

                if (commandRead != null)
                {
                    // Spaces are removed from the ID value, e.g. a value "12 34" becomes
                    // "*00,1234#".
                    string commandContent = string.Format("*00,{0}#",
                        StringUtil.Find(data, "ID:", "\r\n").Replace(" ", ""));
                    // ModifyCommandContent sets the backing field without raising PropertyChanged,
                    // so the OnReadConfig call is the signal that content changed.
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }              
            }
            catch (Exception ex)
            {
                // Failures are only logged; the listener gets no callback for this ID.
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 01
        /// </summary>
        private void Analysis_01()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:1") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:1"));
                //读取命令
                Model.Command commandRead = GetCommand("01");

                if (commandRead != null)
                {
                    // Builds "*01,Mode,Thres,Per#" from three labelled lines, in a form that can
                    // be passed to WriteConfig unchanged.
                    string commandContent = string.Format("*01,{0},{1},{2}#",
                        StringUtil.Find(data, "Mode:", "\r\n", true),
                        StringUtil.Find(data, "Thres:", "\r\n"),
                        StringUtil.Find(data, "Per:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 02
        /// </summary>
        private void Analysis_02()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:2") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:2"));
                //读取命令
                Model.Command commandRead = GetCommand("02");
                if (commandRead != null)
                {
                    // Block 2 has only a Per: field.
                    string commandContent = string.Format("*02,{0}#",
                        StringUtil.Find(data, "Per:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 03
        /// </summary>
        private void Analysis_03()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:3") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:3"));
                //读取命令
                Model.Command commandRead = GetCommand("03");

                if (commandRead != null)
                {
                    // The six fields follow the label order Mode, TempH, TempL, RhH, RhL, Per.
                    string commandContent = string.Format("*03,{0},{1},{2},{3},{4},{5}#",
                        StringUtil.Find(data, "Mode:", "\r\n", true),
                        StringUtil.Find(data, "TempH:", "\r\n"),
                        StringUtil.Find(data, "TempL:", "\r\n"),
                        StringUtil.Find(data, "RhH:", "\r\n"),
                        StringUtil.Find(data, "RhL:", "\r\n"),
                        StringUtil.Find(data, "Per:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 04
        /// </summary>
        private void Analysis_04()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:4") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:4"));
                //读取命令
                Model.Command commandRead = GetCommand("04");

                if (commandRead != null)
                {
                    // Single-field replies ("04", "07" and "36" use Val:, "02" and "08" use Per:)
                    // all give "*ID,value#".
                    string commandContent = string.Format("*04,{0}#",
                        StringUtil.Find(data, "Val:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 07
        /// </summary>
        private void Analysis_07()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:7") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:7"));
                //读取命令
                Model.Command commandRead = GetCommand("07");

                if (commandRead != null)
                {
                    string commandContent = string.Format("*07,{0}#",
                        StringUtil.Find(data, "Val:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 08
        /// </summary>
        private void Analysis_08()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:8") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:8"));
                //读取命令
                Model.Command commandRead = GetCommand("08");

                if (commandRead != null)
                {
                    string commandContent = string.Format("*08,{0}#",
                        StringUtil.Find(data, "Per:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 09
        /// </summary>
        private void Analysis_09()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:9") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:9"));
                //读取命令
                Model.Command commandRead = GetCommand("09");

                if (commandRead != null)
                {
                    // The three values are joined with no commas and followed by "00000", e.g. A
                    // "1", B "0", C "1" give "*09,10100000#".
                    string commandContent = string.Format("*09,{0}{1}{2}00000#",
                        StringUtil.Find(data, "A:", "\r\n", true), StringUtil.Find(data, "B:", "\r\n", true), StringUtil.Find(data, "C:", "\r\n", true));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 35
        /// </summary>
        private void Analysis_35()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:35") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:35"));
                //读取命令
                Model.Command commandRead = GetCommand("35");

                if (commandRead != null)
                {
                    // The fourth argument true is passed only for the Mode:, A:, B: and C:
                    // lookups.
                    string commandContent = string.Format("*35,{0}#",
                       StringUtil.Find(data, "Mode:", "\r\n", true));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 36
        /// </summary>
        private void Analysis_36()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:36") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:36"));
                //读取命令
                Model.Command commandRead = GetCommand("36");

                if (commandRead != null)
                {
                    string commandContent = string.Format("*36,{0}#",
                        StringUtil.Find(data, "Val:", "\r\n"));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 40
        /// </summary>
        private void Analysis_40()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:40") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:40"));
                //读取命令
                Model.Command commandRead = GetCommand("40");

                if (commandRead != null)
                {
                    string commandContent = string.Format("*40,{0}#",
                        StringUtil.Find(data, "Mode:", "\r\n", true));
                    commandRead.ModifyCommandContent(commandContent);
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 解析全部配置指令返回值 41
        /// </summary>
        private void Analysis_41()
        {
            try
            {
                if (_Buffer.ToString().Contains("CMD:41") == false)
                    return;
                string data = _Buffer.ToString();
                data = data.Substring(data.IndexOf("CMD:41"));
                //读取命令
                Model.Command commandRead = GetCommand("41");

                if (commandRead != null)
                {
                    // Any "RH" after the header (case-sensitive) selects the two-value form;
                    // otherwise "-1000" fills the second field, e.g. Temp "25" alone gives
                    // "*41,25,-1000#".
                    if (data.IndexOf("RH") != -1)
                    {
                        string commandContent = string.Format("*41,{0},{1}#",
                            StringUtil.Find(data, "Temp:", "\r\n"),
                            StringUtil.Find(data, "RH:", "\r\n"));
                        commandRead.ModifyCommandContent(commandContent);
                    }
                    else
                    {
                        string commandContent = string.Format("*41,{0},-1000#",
                            StringUtil.Find(data, "Temp:", "\r\n"));
                        commandRead.ModifyCommandContent(commandContent);
                    }
                    if (_Listener != null)
                        _Listener.OnReadConfig(commandRead.CommandID, commandRead);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// Reports only success. When no check matches, or an exception is logged, it returns false
        /// and the listener hears nothing about this write.
        /// </summary>
        private bool AnalysisStatus()
        {
            try
            {
                // Analysis calls this only after seeing "CMD OK", so this check passes on that
                // path.
                if (_Buffer.ToString().Contains("CMD OK"))
                {
                    // These IDs count as confirmed by "CMD OK" alone.
                    if (CommandID == "41" || CommandID == "DQ" || CommandID == "DU" || CommandID == "DT" || CommandID == "DP" || CommandID == "DA" || CommandID == "DB" || CommandID == "DO" || CommandID == "DR")
                    {
                        if (_Listener != null)
                            _Listener.OnWriteConfig(CommandID, true, null);
                        return true;
                    }
                    // "06" also needs "SET RTC" in the reply.
                    if (CommandID == "06" && _Buffer.ToString().Contains("SET RTC"))
                    {
                        if (_Listener != null)
                            _Listener.OnWriteConfig("06", true, null);
                        return true;
                    }
                    if (string.IsNullOrEmpty(CommandID) == false)
                    {
                        // Other IDs must be echoed as "CMD:" plus the ID's numeric value, e.g.
                        // "07" converts to 7 and needs "CMD:7"; a non-numeric ID makes
                        // Convert.ToInt32 throw FormatException, which is logged before false is
                        // returned.
                        if (_Buffer.ToString().Contains("CMD:" + Convert.ToInt32(CommandID)))
                        {
                            if (_Listener != null)
                                _Listener.OnWriteConfig(CommandID, true, null);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Exception, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
            return false;
        }
    }
}
