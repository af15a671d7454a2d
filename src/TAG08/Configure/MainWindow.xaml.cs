/*
 * Runs a WPF window that reads and writes a device's settings over a serial port. Run opens the
 * port and creates `_Config`, which receives all incoming text through `Analysis`. `_Config` also
 * supplies the entries that fill `CommandList`, where each entry stores one setting as
 * `*ID,field,...#`. Form values reach the device in three steps: `CheckCommand` validates them,
 * `UpdateAllConfig` rebuilds the entry strings, and a single or batch write sends the entries.
 * Values coming back arrive through `OnReadConfig` and `OnWriteConfig` and are shown again through
 * `GetCommandContent` and `ShowAllConfig`. Every operation sends its request on the UI thread,
 * then starts a `Task` that checks the shared `IsExecuteSucceed` flag once a second until a
 * timeout, while the mode flags decide which callback branch finishes the operation.
 */
namespace TAG08.Configure
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;

    using global::TAG08.Configure.Config;
    using global::TAG08.Configure.Config.Protocol;
    using global::TAG08.Configure.Model;

    using WXJ.SerialPort;

    using MahApps.Metro.Controls;

    using Microsoft.Win32;

    public partial class MainWindow : MetroWindow, IConfigListener
    {
        #region Instance fields
        /// <summary>
        /// Raises `Elapsed` on a thread-pool thread once a second and rewrites `txt_06_rtc` with
        /// the current UTC time. The RTC box therefore always holds text in the format
        /// `CheckCommand` and `UpdateAllConfig` parse, and a hand edit is replaced within a second.
        /// </summary>
        public Timer _timer;

        /// <summary>
        /// Set by the port's `OnRunning` event and cleared only in `_SerialPort_OnClosed`. While it
        /// is false, received text is ignored and `btnOpen_Click` chooses `Run` instead of `Stop`.
        /// </summary>
        public bool IsRunning;
        /// <summary>
        /// True from the start of `ReadAllConfig` until its wait ends. While it is set,
        /// `OnReadConfig` treats a 41 reply as the end of the full read, and the batch write,
        /// single read and single write buttons refuse to start.
        /// </summary>
        public bool IsAllReading;
        /// <summary>
        /// True from `btnMulWrite_Click` until the `MultipleWrite` loop ends. Clearing it, as
        /// `Stop` does, makes that loop leave with `IsExecuteSucceed` still false, so a failure is
        /// reported.
        /// </summary>
        public bool IsAllWriting;
        /// <summary>
        /// Marks a single read started by `btnReadCommand`. `OnReadConfig` finishes that read and
        /// clears the flag, or the wait task clears it when the time runs out.
        /// </summary>
        public bool IsReadingCommand;
        /// <summary>
        /// Marks a single write or a one-off command. While it is set, `OnWriteConfig` copies the
        /// reported status into `IsExecuteSucceed` and restores the form itself.
        /// </summary>
        public bool IsWritingCommand;

        /// <summary>
        /// Gate for both listener callbacks: replies that arrive while it is false are dropped.
        /// Most command buttons refuse to start while it is set, and each wait task clears it once
        /// its wait is over.
        /// </summary>
        public bool IsExecute;
        /// <summary>
        /// Result flag that the wait tasks check once a second. Each operation resets it to false
        /// before sending, and `OnReadConfig`, `OnWriteConfig` or the batch loop sets it.
        /// </summary>
        public bool IsExecuteSucceed;
        #endregion

        #region Fields
        /// <summary>
        /// Connection created in `Run`. `_SerialPort_OnClosed` sets it to null, which tells `Stop`
        /// that there is nothing left to dispose.
        /// </summary>
        private SerialPortServer _SerialPort;

        /// <summary>
        /// Protocol object created in `Run` after the port starts. It gets every received chunk in
        /// `Analysis` and sends requests through `ReadConfig` and `WriteConfig`.
        /// </summary>
        private IConfigBase _Config;
        /// <summary>
        /// Log window toggled by `btnPutLog_Click`. It is null whenever the window is closed, and
        /// `InputLog` checks that before writing.
        /// </summary>
        private SerialInputData _SerialInputData;

        /// <summary>
        /// Position of the next `CommandList` entry the batch sends. The loop advances it right
        /// after starting a send, so while a write is pending it already points one past that
        /// entry.
        /// </summary>
        private int MultipleWrite_Index;
        /// <summary>
        /// Handshake between the `MultipleWrite` loop and the `MultipleWrite_Command` tasks. The
        /// loop clears it before each send, and the task sets it again only after the entry is
        /// confirmed, so at most one batch write is in flight.
        /// </summary>
        private bool MultipleWrite_IsNext;
        /// <summary>
        /// Set by `MultipleWrite_Command` when an entry is not confirmed. The loop then stops at
        /// its next turn without setting `IsExecuteSucceed`.
        /// </summary>
        private bool MultipleWrite_IsExit;
        #endregion

        #region Properties

        /// <summary>
        /// Filled in `Run` with the entries of `_Config.CommandList`. Each entry's `CommandContent`
        /// has the `*ID,field,...#` form that `GetCommandContent` splits. Its `Status` is 1 while a
        /// write is pending, 2 when confirmed and 3 when failed, as set by `OnWriteConfig` and
        /// `MultipleWrite_Command`.
        /// </summary>
        public List<Command> CommandList { get; set; }

        #endregion

        /// <summary>
        /// Holds "TAG08" or "TAG08B" and is changed only by `cbbType_SelectionChanged`. With TAG08,
        /// the humidity fields of 03 and 41 are not validated and are left out of what is sent, and
        /// mode 40 cannot select humidity.
        /// </summary>
        public string DeviceType = "TAG08B";

        /// <summary>
        /// Collects every chunk received while `IsRunning` is true. The DU, DT, DP and DB handlers
        /// clear it before sending, so their marker searches only see text that arrived after that
        /// send.
        /// </summary>
        public StringBuilder Buffer = new StringBuilder();

        #region Constructors and Destructors

        /// <summary>
        /// Builds the form and then runs `Init`. Any exception from `Init` is shown as a message,
        /// and the window still opens.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            this.Title = $"BELROVEL TAG08/TAG08B CONFIG TOOL v:{Assembly.GetExecutingAssembly().GetName().Version.ToString(3)}";

            try
            {
                this.Init();
            }
            catch (Exception)
            {
                MessageBox.Show("initialization failed!", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// Fills the choice lists, starts the clock timer and leaves the read, write and
        /// per-command controls disabled until `Run` enables them.
        /// </summary>
        public void Init()
        {
            this.cbbType.ItemsSource = new[] { "TAG08B", "TAG08" };
            // Index 1 is TAG08. `DeviceType` follows the combo only through
            // `cbbType_SelectionChanged`.
            this.cbbType.SelectedIndex = 1;

            this.LoadCOM();
            // The port list is read again each time the drop-down opens, so ports that appear
            // after start-up can be picked.
            this.cbbCom.DropDownOpened += this.cbbCom_DropDownOpened;

            // Holds seventeen choices: positions 0 to 15 show 5 to 20, and position 16 shows Auto.
            // `UpdateAllConfig` writes the selected position, not the shown number, with Auto sent
            // as 255. Choosing 12 (position 7) therefore sends `*04,7#`.
            string[] items = new string[17];

            for (int i = 0; i < 16; i++)
            {
                items[i] = Convert.ToString(5 + i);
            }

            items[16] = "Auto";

            this.cbbTransmitPower_04.ItemsSource = items;
            this.cbbTransmitPower_04.SelectedIndex = 16;

            // Uses the same format the timer writes, so the box is parseable from the start.
            this.txt_06_rtc.Text = DateTime.UtcNow.ToString(@"yyyy/MM/dd HH:mm:ss");

            // A `System.Timers.Timer` raises `Elapsed` on a pool thread, so the text box is
            // changed through `Dispatcher.Invoke`.
            this._timer = new Timer(1000);
            this._timer.Elapsed += (sender, e) =>
            {
                this.Dispatcher.Invoke(
                        () =>
                        {
                            this.txt_06_rtc.Text = DateTime.UtcNow.ToString(@"yyyy/MM/dd HH:mm:ss");
                        });
            };
            this._timer.Start();

            // These stay disabled until `Run` switches the form to the connected state, and `Stop`
            // disables them again.
            this.btnRead.IsEnabled = false;
            this.btnMulWrite.IsEnabled = false;

            this.CanvasCommands.IsEnabled = false;

            // Starts empty. Until `Run` fills it, `GetCommandContent` returns empty text for every
            // ID.
            this.CommandList = new List<Command>();
        }
        /// <summary>
        /// Puts the port names into `cbbCom` in reverse order, so the last name `GetPortNames`
        /// reports is listed first and selected. Errors are only logged, and the earlier list
        /// stays.
        /// </summary>
        public void LoadCOM()
        {
            try
            {
                string[] ports = SerialPort.GetPortNames();

                Array.Reverse(ports);
                this.cbbCom.ItemsSource = ports;
                this.cbbCom.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, "Can't get a serial port information,error:" + exception.Message);
            }
        }
        
        /// <summary>
        /// Opens the selected port at 9600 baud, creates `_Config` and copies its entries into
        /// `CommandList`. The form switches to the connected state first. Any exception is logged,
        /// shown and undone through `Stop`.
        /// </summary>
        public void Run()
        {
            try
            {
                // If no port is selected, `SelectedValue` is null and `ToString` throws, which
                // leads into the catch path.
                string portName = this.cbbCom.SelectedValue.ToString();
                int baudRate = 9600;
                // The UI switches to the connected state before the port is opened. If the open
                // fails, the catch returns it to the disconnected state through Stop.
                this.Dispatcher.Invoke(
                        () =>
                            {
                                this.cbbType.IsEnabled = false;
                                this.cbbCom.IsEnabled = false;
                                this.imgPowerON.Source = new BitmapImage(new Uri(@"/Resources/Images/Power_ShutDown.png", UriKind.Relative));
                                this.btnOpen.ToolTip = "Close";
                                this.btnRead.IsEnabled = true;
                                this.btnMulWrite.IsEnabled = true;
                                this.CanvasCommands.IsEnabled = true;
                            });
                 
                // The handlers are attached before `Run` is called, so events raised once the port
                // starts reach this window.
                this._SerialPort = new SerialPortServer(portName, baudRate);
                this._SerialPort.OnRunning += this._SerialPort_OnRunning;
                this._SerialPort.OnRevData += this._SerialPort_OnRevData;
                this._SerialPort.OnClosed += this._SerialPort_OnClosed;

                this._SerialPort.Run();

                // Created only after the port runs, with this window passed in as the listener.
                this._Config = new TAG08(this._SerialPort, this);

                // When the config exposes no list, `CommandList` keeps what it held before, for
                // example entries from an earlier connection.
                if (this._Config.CommandList != null)
                {
                    this.CommandList.Clear();

                    foreach (Command item in this._Config.CommandList)
                    {
                        this.CommandList.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // `Stop` puts back the disconnected form and disposes a port that was created
                // before the failure.
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
                MessageBox.Show("Connection device error!", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                this.Stop();
            }
        }

        /// <summary>
        /// Only after this event does `_SerialPort_OnRevData` start passing data on.
        /// </summary>
        private void _SerialPort_OnRunning()
        {
            this.IsRunning = true;
        }

        /// <summary>
        /// Handles each received chunk on the thread the port raises it on. The log window is
        /// updated synchronously on the UI thread before the chunk is buffered and parsed, so log
        /// order follows arrival order.
        /// </summary>
        private void _SerialPort_OnRevData(string data)
        {
            try
            {
                if (this.IsRunning)
                {
                    // The replacement happens before logging, buffering and `Analysis`, so all
                    // three see the same text.
                    data = data.Replace(@"TX??", @"TX：");
                    this.Dispatcher.Invoke(new AppendTextDelegate(this.InputLog), data);
                    Buffer.Append(data);

                    // An exception from `Analysis` is caught below and only logged, and the chunk
                    // counts as handled.
                    this._Config.Analysis(data);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
            }
        }

        /// <summary>
        /// Clears `IsRunning` and drops the port reference before calling `Stop`. Because
        /// `_SerialPort` is already null, `Stop` skips `Dispose` for a port that has closed. A
        /// non-empty close message is shown to the user.
        /// </summary>
        private void _SerialPort_OnClosed(string message)
        {
            this.IsRunning = false;
            this._SerialPort = null;

            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }

            this.Stop();
        }

        /// <summary>
        /// Disposes the port if one is held, clears the four mode flags and puts the form back into
        /// the disconnected state. It does not change `IsRunning`, `_SerialPort` or `IsExecute`; in
        /// this file only `_SerialPort_OnClosed` clears the first two. `Dispatcher.Invoke` lets it
        /// be called both from the UI thread and from the port's close event.
        /// </summary>
        public void Stop()
        {
            if (this._SerialPort != null)
            {
                this._SerialPort.Dispose("");
            }

            this.IsAllReading = false;
            this.IsAllWriting = false;
            this.IsReadingCommand = false;
            this.IsWritingCommand = false;

            this.Dispatcher.Invoke(
                       () =>
                       {
                           this.cbbType.IsEnabled = true;
                           this.cbbCom.IsEnabled = true;
                           this.imgPowerON.Source = new BitmapImage(new Uri(@"/Resources/Images/Power_ON.png", UriKind.Relative));
                           this.btnOpen.ToolTip = "Connect";
                           this.btnRead.IsEnabled = false;
                           this.btnMulWrite.IsEnabled = false;
                           this.CanvasCommands.IsEnabled = false;
                       });
        }

        /// <summary>
        /// Listener callback for a parsed read reply. It stores the reply in the matching
        /// `CommandList` entry and, when a full or single read is in progress, marks it as
        /// succeeded and redraws the form.
        /// </summary>
        public void OnReadConfig(string commandID, Command command)
        {
            // Replies that arrive outside an operation are dropped, so they change neither the
            // list nor the form.
            if (!this.IsExecute)
            {
                return;
            }

            // 全部读取
            if (this.IsAllReading && commandID == "41")
            {
                // During a full read, the 41 reply ends the read. Setting success lets the wait in
                // `ReadAllConfig` stop at its next check, and the form is redrawn from
                // `CommandList`. The `return` skips the per-entry update below.
                this.IsExecuteSucceed = true;
                this.ShowAllConfig();
                MessageBox.Show("Read Successful", "Message", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            // The entry is updated on the UI thread. Only the first entry with a matching ID
            // changes, and an unknown ID leaves the list as it is.
            this.Dispatcher.Invoke(
                () =>
                {
                    try
                    {
                        foreach (Command item in this.CommandList)
                        {
                            if (item.CommandID == commandID)
                            {
                                item.ModifyCommandContent(command.CommandContent);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
                    }
                });

            // A single read is finished here on the receiving side. The wait task in
            // `btnReadCommand` then sees success at its next check and skips its failure handling.
            if (this.IsReadingCommand)
            {
                this.IsExecuteSucceed = true;
                this.IsReadingCommand = false;

                this.Dispatcher.Invoke(
                        () =>
                        {
                            this.CanvasCommands.IsEnabled = true;
                        });

                // `ShowAllConfig` uses its own `Invoke`, so calling it from this thread is fine.
                this.ShowAllConfig();

                this.labState.Dispatcher.Invoke(
                   () =>
                   {
                       this.labState.Content = "Ready";
                   });

                MessageBox.Show("Read Successful", "Message", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Listener callback for a write result. It maps the status onto the matching `CommandList`
        /// entry, where the `MultipleWrite_Command` wait is watching for it to leave 1. For a
        /// single write, it also ends the operation.
        /// </summary>
        public void OnWriteConfig(string commandID, bool status, string data)
        {
            if (!this.IsExecute)
            {
                return;
            }

            try
            {
                foreach (Command item in this.CommandList)
                {
                    if (item.CommandID == commandID)
                    {
                        // For example, true gives 2, which lets the batch move on, and false gives
                        // 3, which makes `MultipleWrite_Command` abort the batch.
                        if (status)
                        {
                            item.ModifyStatus(2);
                        }
                        else
                        {
                            item.ModifyStatus(3);
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
            }

            //// 单个下载
            if (this.IsWritingCommand)
            {
                // The operation's result is the reported status, so a reported failure leaves
                // `IsExecuteSucceed` false.
                this.IsExecuteSucceed = status;
                this.IsWritingCommand = false;

                // The form is re-enabled here on success. The wait task only does this when it
                // times out without success.
                this.Dispatcher.Invoke(
                        () =>
                        {
                            this.CanvasCommands.IsEnabled = true;
                        });

                this.labState.Dispatcher.Invoke(
                    () =>
                    {
                        this.labState.Content = "Ready";
                    });

                if (status)
                {
                    // Success sends the DS save command after every confirmed single write. This
                    // includes the one-off command buttons and 37, because they also set
                    // `IsWritingCommand`.
                    this.SaveConfig();
                    
                    // DT and DB report their result by changing their button text, so no success
                    // message is shown for them.
                    if (commandID != "DT" && commandID != "DB")
                    {
                        MessageBox.Show("Write Successful", "Message", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                else
                {
                    MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
        }

        /// <summary>
        /// Writes every CommandList entry from position 1 to count - 1, one at a time. Each write
        /// must be confirmed before the next starts, and the loop checks once per second. Position
        /// 0 is never sent by this loop.
        /// </summary>
        public void MultipleWrite()
        {
            // Resets the batch state shared with `MultipleWrite_Command` before the worker starts.
            MultipleWrite_Index = 1;
            MultipleWrite_IsNext = true;
            MultipleWrite_IsExit = false;

            // `IsExecute` opens the listener callbacks for the whole batch. Only the loop sets
            // `IsExecuteSucceed`.
            this.IsExecute = true;
            this.IsExecuteSucceed = false;

            // The count is taken once; entries added to the list later are not sent by this batch.
            int count = this.CommandList.Count;

            // Runs the loop on a worker task, so the UI thread stays free to receive replies while
            // the loop sleeps.
            Task task = new Task
            (
                () =>
                {
                    this.labState.Dispatcher.Invoke(
                        () =>
                        {
                            this.labState.Content = "Write the configuration, please wait!";
                        });

                    // The loop ends when `IsAllWriting` is cleared (by `Stop`), when an entry
                    // fails (`MultipleWrite_IsExit`) or when all positions are done. In the first
                    // two cases `IsExecuteSucceed` stays false and the failure message below
                    // appears.
                    while (this.IsAllWriting)
                    {
                        if (MultipleWrite_IsExit)
                        {
                            break;
                        }

                        // Success is reported only once the last position has been sent and
                        // confirmed.
                        if (MultipleWrite_Index >= count && MultipleWrite_IsNext)
                        {
                            this.IsExecuteSucceed = true;

                            break;
                        }

                        // Example with count 13: positions 1 to 12 are sent. After position 12 is
                        // sent the index is 13, and once that entry is confirmed the check above
                        // ends the batch as a success.
                        if (MultipleWrite_IsNext)
                        {
                            MultipleWrite_IsNext = false;
                            this.MultipleWrite_Command(MultipleWrite_Index);
                            MultipleWrite_Index++;
                        }

                        // Each turn sleeps one second, so a confirmation is picked up at the next
                        // turn. A batch of twelve entries takes at least about twelve seconds.
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Both flags are cleared before the UI is updated, so the other buttons accept
                    // new work again.
                    this.IsAllWriting = false;
                    this.IsExecute = false;

                    this.btnMulWrite.Dispatcher.Invoke(
                        () =>
                        {
                            this.btnMulWrite.IsEnabled = true;

                            // A successful batch is followed by the DS save command, which is sent
                            // the same way as after a single write.
                            if (IsExecuteSucceed)
                            {
                                this.SaveConfig();
                                MessageBox.Show("Write Successful", "Message", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                            }
                            else
                            {
                                MessageBox.Show("Write Failed！Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                            }
                        });

                    this.labState.Dispatcher.Invoke(
                        () =>
                        {
                            this.labState.Content = "Ready";
                        });
                }
            );
            task.Start();
        }

        /// <summary>
        /// Sends CommandList entry i on a worker task and waits up to 5 seconds for its status to
        /// leave 1 (pending). If the status is not 2 (confirmed) after that, the batch is
        /// aborted through MultipleWrite_IsExit.
        /// </summary>
        public void MultipleWrite_Command(int i)
        {
            // Sends one entry and waits for its confirmation on a separate task, so the batch loop
            // keeps ticking and can see `IsNext` or `IsExit` change.
            Task task = new Task
            (
                () =>
                {
                    // Any exception in this block is swallowed by the empty catch. Neither flag is
                    // then set, so the `MultipleWrite` loop keeps waiting until `IsAllWriting` is
                    // cleared.
                    try
                    {
                        // The entry is picked by position, not by ID.
                        Command command = this.CommandList[i];

                        // An entry with no content is marked failed (3) but is still sent. Because
                        // its status is not 1, the wait below ends at once, and the status check
                        // then aborts the batch.
                        if (string.IsNullOrEmpty(command.CommandContent))
                        {
                            command.ModifyStatus(3);
                        }
                        else
                        {
                            // Status 1 marks the entry as pending until `OnWriteConfig` changes it
                            // to 2 or 3.
                            command.ModifyStatus(1);
                        }

                        this.Dispatcher.Invoke(
                        () =>
                        {
                        });

                        // On TAG08, position 3 goes out with fields 0, 1, 2 and 5 of 03 only:
                        // enable, high, low and interval, without the two humidity fields. For
                        // example, a stored `*03,1,50,-10,80,20,5#` is sent as `*03,1,50,-10,5#`.
                        // The substitution is chosen by position, so it expects the 03 entry at
                        // position 3.
                        if (i == 3 && this.DeviceType == "TAG08")
                        {
                            string commandContent = $"*03,{this.GetCommandContent("03", 0)},{this.GetCommandContent("03", 1)},{this.GetCommandContent("03", 2)},{this.GetCommandContent("03", 5)}#";

                            Command tag08Command = new Command();
                            // Copying the entry's `CommandID` lets the confirmation be matched to
                            // the list entry, whose `Status` the loop below watches.
                            tag08Command.CommandID = command.CommandID;
                            tag08Command.ModifyCommandContent(commandContent);

                            this._Config.WriteConfig(tag08Command);
                        }
                        else if (i == 12 && this.DeviceType == "TAG08")
                        {
                            string commandContent = $"*41,{this.GetCommandContent("41", 0)}#";

                            Command tag08Command = new Command();
                            tag08Command.CommandID = command.CommandID;
                            tag08Command.ModifyCommandContent(commandContent);

                            this._Config.WriteConfig(tag08Command);
                        }
                        else
                        {
                            this._Config.WriteConfig(command);
                        }
                        
                        // The status is checked before each one-second sleep, so a confirmation
                        // that is already there ends the wait at once. At most five sleeps happen,
                        // about five seconds.
                        for (int j = 0; j < 5; j++)
                        {
                            if (command.Status != 1)
                            {
                                break;
                            }

                            System.Threading.Thread.Sleep(1000);
                        }

                        // Status 0 or 1 means no confirmation arrived in time, and 3 a reported
                        // failure. Either aborts the batch.
                        if (command.Status != 2)
                        {
                            command.ModifyStatus(3);
                            this.MultipleWrite_IsExit = true;

                            this.Dispatcher.Invoke(
                                () =>
                                {
                                });

                            return;
                        }

                        // A confirmed entry hands control back to the loop, which sends the next
                        // position at its next turn.
                        this.MultipleWrite_IsNext = true;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            );
            task.Start();
        }

        /// <summary>
        /// Sends `#DS` as a one-off command with `IsResponse` false, without waiting or tracking
        /// status. Any exception, including one from a null `_Config`, is swallowed.
        /// </summary>
        public void SaveConfig()
        {
            
            try
            {
                Command command = new Command();
                command.CommandID = "DS";
                command.ModifyCommandContent("#DS");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Redraws every form field from `CommandList` inside one synchronous UI-thread `Invoke`.
        /// Each value comes from `GetCommandContent`, which gives empty text for a missing entry or
        /// field.
        /// </summary>
        public void ShowAllConfig()
        {
            try
            {
                this.Dispatcher.Invoke(
                   () =>
                   {
                       this.txt_00_ID.Content = this.GetCommandContent("00", 0);

                       // The box is cleared first, so any value other than "1", including empty
                       // text, shows as unchecked.
                       this.ccbEnable_01.IsChecked = false;
                       if (this.GetCommandContent("01", 0) == "1")
                       {
                           this.ccbEnable_01.IsChecked = true;
                       }
                       this.txt_01_LowVoltage.Text = this.GetCommandContent("01", 1);
                       this.txt_01_Interval.Text = this.GetCommandContent("01", 2);

                       this.txt_02_Interval.Text = this.GetCommandContent("02", 0);

                       this.ccbEnable_03.IsChecked = false;
                       if (this.GetCommandContent("03", 0) == "1")
                       {
                           this.ccbEnable_03.IsChecked = true;
                       }

                       this.txt_03_HT.Text = this.GetCommandContent("03", 1);
                       this.txt_03_LT.Text = this.GetCommandContent("03", 2);
                       this.txt_03_HH.Text = this.GetCommandContent("03", 3);
                       this.txt_03_LH.Text = this.GetCommandContent("03", 4);
                       this.txt_03_Interval.Text = this.GetCommandContent("03", 5);

                       // 255 selects position 16 (Auto), and any other number is used as the
                       // position itself, so 7 shows 12. Empty or non-numeric text makes
                       // `Convert.ToInt32` throw inside the `Invoke`. The exception is logged
                       // below, and the fields after 04 keep their old values.
                       if (Convert.ToInt32(this.GetCommandContent("04", 0)) == 255)
                       {
                           this.cbbTransmitPower_04.SelectedIndex = 16;
                       }
                       else
                       {
                           this.cbbTransmitPower_04.SelectedIndex = Convert.ToInt32(this.GetCommandContent("04", 0));
                       }

                       this.txt_07_Time.Text = this.GetCommandContent("07", 0);

                       this.txt_08_Interval.Text = this.GetCommandContent("08", 0);

                       // The three 09 flags are single characters at positions 0, 1 and 2 of its
                       // digit string; see `GetCommandContent`.
                       this.ccbEnableACK_09.IsChecked = false;
                       this.ccbEnableRTC_09.IsChecked = false;
                       // The first LCD unit option is the default, and the second is chosen only
                       // when position 2 is "1".
                       this.LCDUnit_09_1.IsChecked = true;
                       if (this.GetCommandContent("09", 0) == "1")
                       {
                           this.ccbEnableACK_09.IsChecked = true;
                       }

                       if (this.GetCommandContent("09", 1) == "1")
                       {
                           this.ccbEnableRTC_09.IsChecked = true;
                       }

                       if (this.GetCommandContent("09", 2) == "1")
                       {
                           this.LCDUnit_09_2.IsChecked = true;
                       }

                       // "1" selects mode 1, and any other value, including empty text, selects
                       // mode 0.
                       this.ccb_35_WorkingMode_0.IsChecked = false;
                       this.ccb_35_WorkingMode_1.IsChecked = false;
                       if (this.GetCommandContent("35", 0) == "1")
                       {
                           this.ccb_35_WorkingMode_1.IsChecked = true;
                       }
                       else
                       {
                           this.ccb_35_WorkingMode_0.IsChecked = true;
                       }

                       this.txt_36_Interval.Text = this.GetCommandContent("36", 0);

                       // 0 means neither, 1 RTC only, 2 RH only and 3 both. This is the mapping
                       // `UpdateAllConfig` builds in reverse, and any other value leaves both
                       // boxes unchecked.
                       string mode = this.GetCommandContent("40", 0);

                       this.ccb_40_RTC.IsChecked = false;
                       this.ccb_40_RH.IsChecked = false;
                       if (mode == "0")
                       {
                           this.ccb_40_RTC.IsChecked = false;
                           this.ccb_40_RH.IsChecked = false;
                       }
                       else if (mode == "1")
                       {
                           this.ccb_40_RTC.IsChecked = true;
                           this.ccb_40_RH.IsChecked = false;
                       }
                       else if (mode == "2")
                       {
                           this.ccb_40_RTC.IsChecked = false;
                           this.ccb_40_RH.IsChecked = true;
                       }
                       else if (mode == "3")
                       {
                           this.ccb_40_RTC.IsChecked = true;
                           this.ccb_40_RH.IsChecked = true;
                       }

                       // TAG08 has no RH choice, so the box is cleared whatever the stored mode
                       // says.
                       if(this.DeviceType == "TAG08")
                       {
                           this.ccb_40_RH.IsChecked = false;
                       }

                       // The value -1000 is shown as an empty box. `CheckCommand` then rejects an
                       // empty temperature through its generic error until a value is typed in.
                       this.txt_41_Temp.Text = this.GetCommandContent("41", 0) != "-1000" ? this.GetCommandContent("41", 0) : "";
                       this.txt_41_RH.Text = this.GetCommandContent("41", 1) != "-1000" ? this.GetCommandContent("41", 1) : "";

                   });
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
            }
        }

        /// <summary>
        /// Returns field `index` of the entry with this ID: the text after the ID, split on commas,
        /// with the closing `#` removed. For example, with `*03,1,50,-10,80,20,5#` and index 5,
        /// `Split` gives `*03`, `1`, `50`, `-10`, `80`, `20`, `5#`, element 6 is taken and the
        /// result is `5`.
        /// </summary>
        public string GetCommandContent(string commandID, int index)
        {
            try
            {
                // `First` throws when no entry has this ID. That, a null content or an index past
                // the last field all end in the catch and return empty text.
                string content = this.CommandList.First(a => a.CommandID == commandID).CommandContent;

                // 09 holds one digit string, so the index picks a single character. For
                // `*09,10100000#`, index 2 gives "1".
                if (commandID == "09")
                {
                    return content.Split(',')[1].TrimEnd('#').Substring(index, 1);
                }

                return content.Split(',')[index + 1].TrimEnd('#');
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Checks the form fields in a fixed order and shows a specific message at the first value
        /// out of range. Non-numeric text throws, is logged and ends in the generic message at the
        /// bottom. It returns true only when every check passes.
        /// </summary>
        public bool CheckCommand()
        {
            try
            {
                // The ID must be exactly eight characters of 0-9 or uppercase A-F, so lowercase
                // hex is rejected.
                if (!Regex.IsMatch(this.txt_00_ID.Content.ToString(), @"^[0-9A-F]{8}$"))
                {
                    MessageBox.Show("00 : ID is error", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // Bounds are inclusive: 2000 and 3600 pass, while 1999 is rejected.
                if (Convert.ToInt32(this.txt_01_LowVoltage.Text) < 2000 || Convert.ToInt32(this.txt_01_LowVoltage.Text) > 3600)
                {
                    MessageBox.Show("01 : Low voltage is error! [2000-3600]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                if (Convert.ToInt32(this.txt_01_Interval.Text) < 1 || Convert.ToInt32(this.txt_01_Interval.Text) > 1440)
                {
                    MessageBox.Show("01 : Low voltage interval is error! [1-1440]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                if (Convert.ToInt32(this.txt_02_Interval.Text) < 1 || Convert.ToInt32(this.txt_02_Interval.Text) > 1440)
                {
                    MessageBox.Show("02 : Heartbeat is error! [1-1440]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                if (Convert.ToInt32(this.txt_03_HT.Text) < -55 || Convert.ToInt32(this.txt_03_HT.Text) > 125)
                {
                    MessageBox.Show("03 : High temperature is error! [-55-125]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                if (Convert.ToInt32(this.txt_03_LT.Text) < -55 || Convert.ToInt32(this.txt_03_LT.Text) > 125)
                {
                    MessageBox.Show("03 : Low temperature is error! [-55-125]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // Equal values are rejected too, so 30 and 30 fail.
                if (Convert.ToInt32(this.txt_03_HT.Text) <= Convert.ToInt32(this.txt_03_LT.Text))
                {
                    MessageBox.Show("03 : High temperature alarm can not be less than low temperature alarm", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // Humidity limits are checked only for TAG08B, since TAG08 writes leave them out.
                if (this.DeviceType == "TAG08B")
                {
                    if (Convert.ToInt32(this.txt_03_HH.Text) < 0 || Convert.ToInt32(this.txt_03_HH.Text) > 100)
                    {
                        MessageBox.Show("03 : High humidity is error! [0-100]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                        return false;
                    }

                    if (Convert.ToInt32(this.txt_03_LH.Text) < 0 || Convert.ToInt32(this.txt_03_LH.Text) > 100)
                    {
                        MessageBox.Show("03 : Low humidity is error! [0-100]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                        return false;
                    }

                    if (Convert.ToInt32(this.txt_03_HH.Text) <= Convert.ToInt32(this.txt_03_LH.Text))
                    {
                        MessageBox.Show("03 : High humidity alarm can not be less than low humidity alarm", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                        return false;
                    }
                }

                if (Convert.ToInt32(this.txt_03_Interval.Text) < 1 || Convert.ToInt32(this.txt_03_Interval.Text) > 1440)
                {
                    MessageBox.Show("03 : Temperature alarm interval is error! [1-1440]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                try
                {
                    // Parsed with the current culture's rules. The timer keeps refilling this box
                    // in the yyyy/MM/dd HH:mm:ss format.
                    Convert.ToDateTime(txt_06_rtc.Text);
                }
                catch (Exception)
                {
                    MessageBox.Show("06 : RTC datetime is error! yyyy/MM/dd HH:mm:ss", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // 0 is allowed here, unlike the interval fields above, which start at 1.
                if (Convert.ToInt32(this.txt_07_Time.Text) < 0 || Convert.ToInt32(this.txt_07_Time.Text) > 300)
                {
                    MessageBox.Show("07 : Delay time is error! [0-300]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // The upper bound 65535 is the largest 16-bit unsigned value.
                if (Convert.ToInt32(this.txt_08_Interval.Text) < 0 || Convert.ToInt32(this.txt_08_Interval.Text) > 65535)
                {
                    MessageBox.Show("08 : Time interval is error! [0-65535]", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // Parsed as a double, so a decimal such as 25.5 is accepted using the current
                // culture's decimal separator.
                if (Convert.ToDouble(this.txt_41_Temp.Text) < 0 || Convert.ToDouble(this.txt_41_Temp.Text) > 120)
                {
                    MessageBox.Show(@"41 :Temperature range is [0-120] ", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                    return false;
                }

                // An empty RH box on TAG08B throws and is reported as a parameter error. For TAG08
                // the RH value is not checked, and it is dropped whenever 41 is written.
                if (this.DeviceType == "TAG08B")
                {
                    if (Convert.ToDouble(this.txt_41_RH.Text) < 0 || Convert.ToDouble(this.txt_41_RH.Text) > 100)
                    {
                        MessageBox.Show(@"41 :Temperature range is [0-100] ", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
            }
            // Reached only when a conversion above threw.
            MessageBox.Show("Please check the parameters are wrong!", "", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

            return false;
        }

        /// <summary>
        /// Rewrites each entry's `CommandContent` from the form without any validation, so callers
        /// run `CheckCommand` first. An exception is logged, and the entries already handled keep
        /// their new content.
        /// </summary>
        public void UpdateAllConfig()
        {
            try
            {
                foreach (Command item in this.CommandList)
                {
                    if (item.CommandID == "00")
                    {
                        // The ID comes from a label's `Content`, not from a text box.
                        item.ModifyCommandContent(string.Format("*00,{0}#", this.txt_00_ID.Content.ToString()));
                    }
                    else if (item.CommandID == "01")
                    {
                        item.ModifyCommandContent(string.Format(
                            "*01,{0},{1},{2}#",
                            this.ccbEnable_01.IsChecked == true ? "1" : "0",
                            this.txt_01_LowVoltage.Text,
                            this.txt_01_Interval.Text));
                    }
                    else if (item.CommandID == "02")
                    {
                        item.ModifyCommandContent(string.Format(
                           "*02,{0}#",
                           this.txt_02_Interval.Text));
                    }
                    else if (item.CommandID == "03")
                    {
                        item.ModifyCommandContent(string.Format(
                            "*03,{0},{1},{2},{3},{4},{5}#",
                            this.ccbEnable_03.IsChecked == true ? "1" : "0",
                            this.txt_03_HT.Text,
                            this.txt_03_LT.Text,
                            this.txt_03_HH.Text,
                            this.txt_03_LH.Text,
                            this.txt_03_Interval.Text));
                    }
                    else if (item.CommandID == "04")
                    {
                        // Position 16 (Auto) is written as 255, and any other position is written
                        // as its number, matching the mapping in `ShowAllConfig`.
                        if (this.cbbTransmitPower_04.SelectedIndex == 16)
                        {
                            item.ModifyCommandContent(string.Format(
                                "*04,{0}#",
                                255));
                        }
                        else
                        {
                            item.ModifyCommandContent(string.Format(
                               "*04,{0}#",
                               this.cbbTransmitPower_04.SelectedIndex));
                        }
                    }
                    else if (item.CommandID == "06")
                    {
                        // Each part is written as two digits, and the year keeps only its last two
                        // digits. A time of 09:05:07 gives the fields 09, 05 and 07.
                        DateTime rtc = Convert.ToDateTime(this.txt_06_rtc.Text);

                        item.ModifyCommandContent(string.Format(
                            "*06,{0},{1},{2},{3},{4},{5}#",
                           rtc.ToString("yy"),
                           rtc.ToString("MM"),
                           rtc.ToString("dd"),
                           rtc.ToString("HH"),
                           rtc.ToString("mm"),
                           rtc.ToString("ss")));
                    }
                    else if (item.CommandID == "07")
                    {
                        item.ModifyCommandContent(string.Format(
                          "*07,{0}#",
                          this.txt_07_Time.Text));
                    }
                    else if (item.CommandID == "08")
                    {
                        item.ModifyCommandContent(string.Format(
                          "*08,{0}#",
                          this.txt_08_Interval.Text));
                    }
                    else if (item.CommandID == "09")
                    {
                        // Three flag digits followed by five zeros make the eight-digit string.
                        // With ACK checked, RTC unchecked and the second LCD unit chosen, this
                        // gives `*09,10100000#`.
                        item.ModifyCommandContent(string.Format(
                            "*09,{0}{1}{2}00000#",
                            this.ccbEnableACK_09.IsChecked == true ? "1" : "0",
                            this.ccbEnableRTC_09.IsChecked == true ? "1" : "0",
                            this.LCDUnit_09_2.IsChecked == true ? "1" : "0"));
                    }
                    else if (item.CommandID == "35")
                    {
                        item.ModifyCommandContent(string.Format(
                            "*35,{0}#",
                            this.ccb_35_WorkingMode_1.IsChecked == true ? "1" : "0"));
                    }
                    else if (item.CommandID == "36")
                    {
                        item.ModifyCommandContent(string.Format(
                          "*36,{0}#",
                          this.txt_36_Interval.Text));
                    }
                    else if (item.CommandID == "40")
                    {
                        // Mode 2 and mode 3 require TAG08B. On TAG08, RTC alone gives 1 and every
                        // other combination gives 0.
                        int mode = 0;

                        if (this.ccb_40_RTC.IsChecked == true && this.ccb_40_RH.IsChecked == false)
                        {
                            mode = 1;
                        }
                        else if (this.ccb_40_RTC.IsChecked == false && this.DeviceType == "TAG08B" && this.ccb_40_RH.IsChecked == true)
                        {
                            mode = 2;
                        }
                        else if (this.ccb_40_RTC.IsChecked == true && this.DeviceType == "TAG08B" && this.ccb_40_RH.IsChecked == true)
                        {
                            mode = 3;
                        }

                        item.ModifyCommandContent(string.Format(
                            "*40,{0}#",
                            mode));
                    }
                    else if (item.CommandID == "41")
                    {
                        // Both texts are stored even on TAG08. The TAG08 send paths then keep only
                        // field 0.
                        item.ModifyCommandContent(string.Format(
                            "*41,{0},{1}#",
                            this.txt_41_Temp.Text,
                            this.txt_41_RH.Text));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.Message);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Refreshes the port list each time the drop-down opens.
        /// </summary>
        private void cbbCom_DropDownOpened(object sender, EventArgs e)
        {
            this.LoadCOM();
        }

        /// <summary>
        /// Toggles the connection based on `IsRunning`, which only `_SerialPort_OnClosed` clears.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!this.IsRunning)
            {
                this.Run();
            }
            else
            {
                this.Stop();
            }
        }

        /// <summary>
        /// Starts a full read only while the port is running, and otherwise does nothing. The
        /// request and the wait of up to ten seconds run on a task. `OnReadConfig` signals success
        /// when the 41 reply arrives.
        /// </summary>
        public void ReadAllConfig()
        {
            try
            {
                if (this.IsRunning)
                {
                    this.IsAllReading = true;
                    this.Dispatcher.Invoke(
                        () =>
                            {
                                this.btnRead.IsEnabled = false;
                            });

                    this.IsExecute = true;
                    this.IsExecuteSucceed = false;

                    Task task = new Task
                    (
                        () =>
                        {
                            try
                            {
                                this.labState.Dispatcher.Invoke(
                                             () =>
                                             {
                                                 this.labState.Content = "Reading the configuration, please wait!";
                                             });
                                // Reads all settings in one request. Replies fill `CommandList`
                                // through `OnReadConfig` as they arrive.
                                this._Config.ReadConfig();

                                // Ten one-second sleeps, with a success check after each, give
                                // about ten seconds.
                                int waitingTime = 10;

                                for (int i = 0; i < waitingTime; i++)
                                {
                                    System.Threading.Thread.Sleep(1000);

                                    if (this.IsExecuteSucceed) { break; }
                                }

                                this.IsExecute = false;

                                //// 完成
                                if (!this.IsExecuteSucceed)
                                {
                                    MessageBox.Show("Read Failed ! Please re-plug the USB cable, wait for the green light to be on, and then configure it! ", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                                }

                                this.btnRead.Dispatcher.Invoke(
                                         () =>
                                         {
                                             // `IsAllReading` is cleared only after the wait, so
                                             // batch writes stay blocked for the whole read even
                                             // after an early success.
                                             this.IsAllReading = false;
                                             this.btnRead.IsEnabled = true;
                                         });

                                this.labState.Dispatcher.Invoke(
                                         () =>
                                         {
                                             this.labState.Content = "Ready";
                                         });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    );
                    task.Start();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Read failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// A full read is refused during a batch write. `IsExecute` is not checked here.
        /// </summary>
        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            if (this.IsAllWriting)
            {
                MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            this.ReadAllConfig();
        }

        /// <summary>
        /// Validates the form, rebuilds every entry and then starts the batch. `IsAllWriting` must
        /// be true before `MultipleWrite` runs, because its loop only runs while the flag is set.
        /// </summary>
        private void btnMulWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsAllReading)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                if (this.IsRunning)
                {
                    if (!this.CheckCommand())
                    {
                        return;
                    }

                    this.UpdateAllConfig();

                    this.IsAllWriting = true;
                    this.btnMulWrite.IsEnabled = false;

                    this.MultipleWrite();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Opens the serial log window, or closes it and drops the reference so `InputLog` stops
        /// writing.
        /// </summary>
        private void btnPutLog_Click(object sender, RoutedEventArgs e)
        {
            if (this._SerialInputData == null)
            {
                this._SerialInputData = new SerialInputData();
                this._SerialInputData.Show();
            }
            else
            {
                this._SerialInputData.Close();
                this._SerialInputData = null;
            }
        }

        /// <summary>
        /// Reads one setting whose ID comes from the clicked button's `Tag`. The request is sent on
        /// the UI thread, and a task waits up to five seconds for `OnReadConfig` to mark success.
        /// </summary>
        private void btnReadCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsAllWriting || this.IsAllReading)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                // The button's `Tag` text is the command ID passed to `ReadConfig`.
                string cmd = (sender as Button).Tag.ToString();

                this.IsReadingCommand = true;
                CanvasCommands.IsEnabled = false;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Reading the configuration, please wait!";
                         });

                this._Config.ReadConfig(cmd);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        // Success is handled in `OnReadConfig`. Only the timeout path restores the
                        // form here.
                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Read Failed", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.Dispatcher.Invoke(
                                        () =>
                                        {
                                            this.CanvasCommands.IsEnabled = true;
                                        });

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsReadingCommand = false;
                    }
                );
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Read failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Validates the whole form and rebuilds every entry, but sends only the entry whose ID is
        /// in the button's `Tag`. A task then waits up to five seconds for `OnWriteConfig` to
        /// report success.
        /// </summary>
        private void btnWriteCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsAllWriting || this.IsAllReading)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                string cmd = (sender as Button).Tag.ToString();

                if (!this.CheckCommand())
                {
                    return;
                }

                this.UpdateAllConfig();

                this.IsWritingCommand = true;
                this.CanvasCommands.IsEnabled = false;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the configuration, please wait!";
                         });

                // The first entry with the `Tag` ID is sent.
                Command item = null;
                foreach (Command command in this.CommandList)
                {
                    if (command.CommandID == cmd)
                    {
                        item = command;
                        break;
                    }
                }

                // For TAG08, 03 and 41 go out without the humidity fields, matching the rule in
                // MultipleWrite_Command.
                if (cmd == "03" && this.DeviceType == "TAG08")
                {
                    string commandContent = $"*03,{this.GetCommandContent("03", 0)},{this.GetCommandContent("03", 1)},{this.GetCommandContent("03", 2)},{this.GetCommandContent("03", 5)}#";

                    Command tag08Command = new Command();
                    tag08Command.CommandID = item.CommandID;
                    tag08Command.ModifyCommandContent(commandContent);

                    this._Config.WriteConfig(tag08Command);
                }
                else if (cmd == "41" && this.DeviceType == "TAG08")
                {
                    string commandContent = $"*41,{this.GetCommandContent("41", 0)}#";

                    Command tag08Command = new Command();
                    tag08Command.CommandID = item.CommandID;
                    tag08Command.ModifyCommandContent(commandContent);

                    this._Config.WriteConfig(tag08Command);
                }
                else
                {
                    this._Config.WriteConfig(item);
                }

                // On success, `OnWriteConfig` re-enables the form. This task only handles the
                // timeout.
                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.Dispatcher.Invoke(
                                        () =>
                                        {
                                            this.CanvasCommands.IsEnabled = true;
                                        });

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends the raw text from `txtCommand` with an empty ID and `IsResponse` false. It sets no
        /// flags and does not wait, so while no other operation runs, the listener callbacks drop
        /// any reply.
        /// </summary>
        private void btnCommand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                Command command = new Command();
                command.CommandID = "";
                command.ModifyCommandContent(this.txtCommand.Text);
                command.IsResponse = false;

                this._Config.WriteConfig(command);
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends the fixed text `*37,0#`. Because `IsWritingCommand` is set, a confirmation goes
        /// through `OnWriteConfig`'s single-write branch, which also sends DS. Unlike
        /// `btnWriteCommand`, this handler does not disable `CanvasCommands`.
        /// </summary>
        private void btnWrite_37_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });


                Command command = new Command();
                command.CommandID = "37";
                command.ModifyCommandContent("*37,0#");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        // Waits up to five seconds. On timeout, only the status label is reset
                        // here.
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                );
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DQ` and waits up to five seconds for `OnWriteConfig` to report success. It uses
        /// the same flag sequence as the other one-off command buttons: check `IsExecute`, set
        /// `IsWritingCommand` and `IsExecute`, send, wait on a task, then clear both flags.
        /// </summary>
        private void btnDQ_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });


                Command command = new Command();
                command.CommandID = "DQ";
                command.ModifyCommandContent("#DQ");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DU` and waits up to five seconds. Afterwards it looks for a fixed marker in the
        /// text received since the send.
        /// </summary>
        private void btnDU_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                // `Buffer` is cleared before sending, so the marker search below only finds text
                // received after this send.
                this.Buffer.Clear();

                Command command = new Command();
                command.CommandID = "DU";
                command.ModifyCommandContent("#DU");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        try
                        {
                            // When the marker is found, the label shows it. If no success was
                            // reported, the label is then reset to Ready below, replacing the
                            // marker text.
                            if (this.Buffer.ToString().Contains("goto updata fw mode!!"))
                            {
                                this.Dispatcher.Invoke(
                                         () =>
                                         {
                                             this.labState.Content = "goto updata fw mode!!";
                                         });
                            }
                        }
                        catch (Exception)
                        {
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DT`, waits up to ten seconds, then reads a temperature from the received text
        /// and shows it on the button. `OnWriteConfig` shows no success message for DT.
        /// </summary>
        private void btnDT_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                this.Buffer.Clear();

                Command command = new Command();
                command.CommandID = "DT";
                command.ModifyCommandContent("#DT");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        try
                        {
                            if (this.Buffer.ToString().Contains("Read TEMP&RH!!"))
                            {
                                // Spaces and line breaks are removed before the search, so the
                                // value sits directly between "Temp:" and "C".
                                string str = this.Buffer.ToString().Replace(" ", "").Replace("\r\n", "").Replace("\r", "");

                                string tempText = StringUtil.Find(str, "Temp:", "C", false);

                                // Any parse failure is swallowed, and the button keeps its earlier
                                // text.
                                double temp = Convert.ToDouble(tempText);

                                this.Dispatcher.Invoke(
                                            () =>
                                            {
                                                this.btnDT.Content = temp + "℃";
                                            });
                            }
                        }
                        catch (Exception)
                        {
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DP` and waits in two phases. First, up to five seconds for the start marker in
        /// `Buffer`; if it appears, then up to 600 seconds for success. After that the text between
        /// the start and end markers is saved through `SaveData`. Without the start marker, nothing
        /// is saved.
        /// </summary>
        private void btnDP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                this.Buffer.Clear();

                Command command = new Command();
                command.CommandID = "DP";
                command.ModifyCommandContent("#DP");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        bool started = false;

                        int waitingTime = 5;
                        for (int i = 0; i < waitingTime; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            // The marker is checked only after each sleep. Success reported during
                            // this phase does not end it early.
                            if (this.Buffer.ToString().Contains("Com Start Send Queue Data!!"))
                            {
                                started = true;
                                break;
                            }
                        }

                        if (started)
                        {
                            waitingTime = 600;
                            for (int i = 0; i < waitingTime; i++)
                            {
                                System.Threading.Thread.Sleep(1000);

                                if (this.IsExecuteSucceed) { break; }
                            }

                            try
                            {
                                // Extraction runs after the second phase whether or not success
                                // was reported, as long as the start marker was seen.
                                string data = StringUtil.FindLog(this.Buffer.ToString(), "Com Start Send Queue Data!!", "Send Queue Over!!");

                                this.Dispatcher.Invoke(
                                            () =>
                                            {
                                                // `SaveData` shows a `SaveFileDialog`, so it is
                                                // invoked on the UI thread.
                                                this.SaveData(data);
                                            });
                            }
                            catch (Exception)
                            {
                            }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DA`, waits up to five seconds for the marker text in `Buffer`, then up to 600
        /// seconds for success. `Buffer` is not cleared here, so marker text already in it from
        /// earlier traffic also counts.
        /// </summary>
        private void btnDA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                Command command = new Command();
                command.CommandID = "DA";
                command.ModifyCommandContent("#DA");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        bool started = false;

                        int waitingTime = 5;
                        for (int i = 0; i < waitingTime; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.Buffer.ToString().Contains("Delet Queue"))
                            {
                                started = true;
                                break;
                            }
                        }

                        if (started)
                        {
                            waitingTime = 600;
                            for (int i = 0; i < waitingTime; i++)
                            {
                                System.Threading.Thread.Sleep(1000);

                                if (this.IsExecuteSucceed) { break; }
                            }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DB`, waits up to ten seconds, then reads a date and time from the received text
        /// and shows it on the button. `OnWriteConfig` shows no success message for DB.
        /// </summary>
        private void btnDB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                this.Buffer.Clear();

                Command command = new Command();
                command.CommandID = "DB";
                command.ModifyCommandContent("#DB");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        try
                        {
                            if (this.Buffer.ToString().Contains("Read RTC!!"))
                            {
                                string str = this.Buffer.ToString();

                                // Takes the text after "RTC:" up to the next CRLF. For example,
                                // `RTC:<text>\r\n` gives `<text>`, which `Convert.ToDateTime` must
                                // then parse. Any failure is swallowed, and the button keeps its
                                // earlier text.
                                int start = str.IndexOf("RTC:") + "RTC:".Length;
                                int end = str.IndexOf("\r\n", start);

                                string rtcText = str.Substring(start, end - start);

                                DateTime dt = Convert.ToDateTime(rtcText);
                                this.Dispatcher.Invoke(
                                            () =>
                                            {
                                                this.btnDB.Content = dt.ToString("yyyy/MM/dd HH:mm:ss");
                                            });
                            }
                        }
                        catch (Exception)
                        {
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                );
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DO` and waits up to ten seconds for `OnWriteConfig` to report success, with no
        /// parsing of the received text.
        /// </summary>
        private void btnDO_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });
                Command command = new Command();
                command.CommandID = "DO";
                command.ModifyCommandContent("#DO");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Sends `#DR` and waits up to ten seconds for `OnWriteConfig` to report success, with no
        /// parsing of the received text.
        /// </summary>
        private void btnDR_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsExecute)
                {
                    MessageBox.Show("Please wait for other tasks to complete!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                this.IsWritingCommand = true;

                this.IsExecute = true;
                this.IsExecuteSucceed = false;

                this.labState.Dispatcher.Invoke(
                         () =>
                         {
                             this.labState.Content = "Write the command, please wait!";
                         });

                Command command = new Command();
                command.CommandID = "DR";
                command.ModifyCommandContent("#DR");
                command.IsResponse = false;

                this._Config.WriteConfig(command);

                Task task = new Task
                (
                    () =>
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            System.Threading.Thread.Sleep(1000);

                            if (this.IsExecuteSucceed) { break; }
                        }

                        this.IsExecute = false;

                        if (!this.IsExecuteSucceed)
                        {
                            MessageBox.Show("Write Failed! Please re-plug the USB cable, wait for the green light to be on, and then configure it!", "Message", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                            this.labState.Dispatcher.Invoke(
                                     () =>
                                     {
                                         this.labState.Content = "Ready";
                                     });
                        }

                        this.IsWritingCommand = false;
                    }
                ); 
                task.Start();
            }
            catch (Exception)
            {
                MessageBox.Show("Write failure", "Message", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Asks before closing. Yes runs `Stop` and ends the process, and No cancels the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var result = MessageBox.Show("Do you want to exit?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
            if (result == MessageBoxResult.Yes)
            {
                this.Stop();
                e.Cancel = false;

                // `Environment.Exit` ends the process at once, including any running wait tasks
                // and the clock timer.
                Environment.Exit(0);
            }

            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Appends received text to the log window when it is open, always on the UI thread. The
        /// scroll follows new text unless the window's `IsPause` is set.
        /// </summary>
        private void InputLog(string str)
        {
            if (this._SerialInputData != null)
            {
                // Once there are more than 1000 blocks, the log is emptied and a banner is
                // written, so the document does not grow without limit.
                if (this._SerialInputData.rtxtCOM.Document.Blocks.Count > 1000)
                {
                    this._SerialInputData.rtxtCOM.Document.Blocks.Clear();
                    this._SerialInputData.rtxtCOM.AppendText("\n ********************* \n Clear Input Data \n ********************* \n ");
                }

                this._SerialInputData.rtxtCOM.AppendText(str);

                if (!this._SerialInputData.IsPause)
                {
                    this._SerialInputData.rtxtCOM.ScrollToEnd();
                }
            }
        }

        /// <summary>
        /// Converts the extracted log text to CSV and writes it to a file chosen in a save dialog.
        /// The header depends on the type shown in `cbbType`, and each line gets an "ID:" prefix.
        /// Any exception is logged with its stack trace, and nothing is saved.
        /// </summary>
        public void SaveData(string data)
        {
            try
            {
                string id = this.GetCommandContent("00", 0);

                string result = "";
                // The header follows the combo's current selection, not `DeviceType`.
                if (this.cbbType.SelectedValue.ToString() == "TAG08")
                {
                    result += "ID,Date,Time,Status,Temperature(C),Voltage(V)\n";
                }
                else
                {
                    result += "ID,Date,Time,Status,Temperature(C),Humidity(%),Voltage(V)\n";
                }

                // Example: `A 1_2C 3V\nB 4_5C 6V\n` becomes `ID:A,1,2,3\nID:B,4,5,6\nID:`. Spaces
                // and underscores turn into commas, the C, % and V unit marks are removed, and
                // every line end starts a new "ID:" line.
                result += "ID:" + data.TrimStart().Replace(" ", ",").Replace("_C", "").Replace("C", "").Replace("%", "").Replace("V", "").Replace("_", ",")
                  .Replace("\n", "\nID:");
                // Drops the "ID:" left after the line end of the last reading. Text shorter than
                // three characters throws, and nothing is saved.
                result = result.Substring(0, result.Length - 3);

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = "Save File";
                saveFileDialog.Filter = "File（.csv）|*.csv|All File|*.*";
                // The name combines field 0 of entry 00 with the local time, where "hh" is the
                // 12-hour hour.
                saveFileDialog.FileName = "Log_" + id + "_" + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".csv";
                if (saveFileDialog.ShowDialog() == true)
                {
                    StreamWriter sw = new StreamWriter(saveFileDialog.FileName);

                    // The write is done inside a lock on this window.
                    lock (this)
                    {
                        sw.Write(result);
                    }

                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(LogFile.Error, MethodBase.GetCurrentMethod().DeclaringType, ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// Sets `DeviceType` from the combo: TAG08 hides and disables the humidity fields of 03, 40
        /// and 41, and any other choice makes them visible again and sets TAG08B. `Run` disables
        /// the combo while connected, so the type cannot change during a session.
        /// </summary>
        private void cbbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbbType.SelectedValue.ToString() == "TAG08")
            {
                this.txt_03_HH.IsEnabled = false;
                this.txt_03_LH.IsEnabled = false;
                this.DeviceType = "TAG08";
                this.layout_03_RH.Visibility = Visibility.Hidden;
                this.ccb_40_RH.Visibility = Visibility.Hidden;
                this.txt_41_RH.IsEnabled = false;
                this.layout_41_RH.Visibility = Visibility.Hidden;
            }
            else
            {
                this.txt_03_HH.IsEnabled = true;
                this.txt_03_LH.IsEnabled = true;
                this.DeviceType = "TAG08B";
                this.layout_03_RH.Visibility = Visibility.Visible;
                this.ccb_40_RH.Visibility = Visibility.Visible;
                this.txt_41_RH.IsEnabled = true;
                this.layout_41_RH.Visibility = Visibility.Visible;
            }
        }
        #endregion

        /// <summary>
        /// Used with `Dispatcher.Invoke` to pass a received string to `InputLog` on the UI thread.
        /// </summary>
        private delegate void AppendTextDelegate(string str);
    }
}
