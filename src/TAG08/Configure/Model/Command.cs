/*
 * Holds one device parameter command: its IDs, text content and a display status. CommandContent,
 * Status and StatusImage raise property-change notifications when set through their setters, so
 * bound views refresh. The Modify methods write the backing fields directly and raise no
 * notification.
 */
using System;
using System.ComponentModel;

namespace TAG08.Configure.Model
{
    public class Command : INotifyPropertyChanged
    {
        public int ID { get; set; }
        public string CommandID { get; set; }
        public string CommandName { get; set; }
        public string CommandNote { get; set; }
        public string CommandContent
        {
            get { return _CommandContent; }
            set
            {
                // Notifies only on an actual change, so assigning the same value raises nothing.
                if (value != _CommandContent)
                {
                    _CommandContent = value;
                    NotifyPropertyChanged("CommandContent");
                }
            }
        }
        private string _CommandContent;
        public int Status
        {
            get { return _Status; }
            set
            {
                if (value != _Status)
                {
                    _Status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        private int _Status;
        public string StatusImage
        {
            get { return _StatusImage; }
            set
            {
                if (value != _StatusImage)
                {
                    _StatusImage = value;
                    NotifyPropertyChanged("StatusImage");
                }
            }
        }
        private string _StatusImage;
        /// <summary>
        /// 默认为 true 修改设备密码的指令设置为 false，写入后不响应
        /// </summary>
        public bool IsResponse { get; set; }

        /// <summary>
        /// A new command starts with empty content, status 0 and the Waiting image, and expects a
        /// response by default.
        /// </summary>
        public Command()
        {
            IsResponse = true;
            _CommandContent = "";
            _Status = 0;
            // Backslashes become slashes and a doubled slash collapses, e.g. a base directory
            // "C:\App\" gives "C:/App//..." after the first Replace and "C:/App/..." after the
            // second.
            _StatusImage = (System.AppDomain.CurrentDomain.BaseDirectory + "/Resources /Waiting.gif").Replace('\\', '/').Replace("//", "/");
        }

        /// <summary>
        /// Used by the protocol parsers to store each parsed "*ID,...#" reply.
        /// </summary>
        public void ModifyCommandContent(string commandContent)
        {
            _CommandContent = commandContent;
        }

        /// <summary>
        /// Maps 0 to 3 to the Waiting, Running, Succeed and Error images; any other value still
        /// sets the status but keeps the previous image.
        /// </summary>
        public void ModifyStatus(int status)
        {
            _Status = status;
            if (status == 0)
                _StatusImage = (System.AppDomain.CurrentDomain.BaseDirectory + "/Resources /Waiting.gif").Replace('\\', '/').Replace("//", "/");
            else if (status == 1)
                _StatusImage = (System.AppDomain.CurrentDomain.BaseDirectory + "/Resources /Running.gif").Replace('\\', '/').Replace("//", "/");
            else if (status == 2)
                _StatusImage = (System.AppDomain.CurrentDomain.BaseDirectory + "/Resources /Succeed.gif").Replace('\\', '/').Replace("//", "/");
            else if (status == 3)
                _StatusImage = (System.AppDomain.CurrentDomain.BaseDirectory + "/Resources /Error.gif").Replace('\\', '/').Replace("//", "/");
        }

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 数据改变通知客户端
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(String propertyName)
        {
            // The event is null while nobody is subscribed, so it is checked before raising.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }
}
