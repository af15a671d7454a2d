/*
 * Code-behind for a window that shows serial text in the rich text box rtxtCOM. The user can save
 * that text to a file, clear it, or toggle the public IsPause flag.
 */
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace TAG08.Configure
{
    public partial class SerialInputData : MetroWindow
    {
        /// <summary>
        /// Public so other code can read it; in this window only btnPause_Click changes it.
        /// </summary>
        public bool IsPause;
        public SerialInputData()
        {
            InitializeComponent();
        }



        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = "Save File";
            sfd.Filter = "File（.txt）|*.txt|All File|*.*";
            // The hh pattern gives a 12-hour hour with no AM/PM, so 15:04:05 becomes 030405.
            sfd.FileName = "Log_" + System.DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".txt";
            if (sfd.ShowDialog() == true)
            {
                FileStream fs = new FileStream(sfd.FileName, FileMode.Create);
                StreamWriter sw = new StreamWriter(fs);
                // Reads the document while holding the window's own lock, so it is serialized with
                // any other code that locks on this window.
                lock (this)
                {
                    TextRange tr = new TextRange(rtxtCOM.Document.ContentStart, rtxtCOM.Document.ContentEnd);
                    sw.Write(tr.Text.Replace("\n", Environment.NewLine));
                }
                sw.Close();
                fs.Close();
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Removes every block, so a save right after this writes an empty file.
            rtxtCOM.Document.Blocks.Clear();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            // The button caption always names what the next click will do: Run while paused, Pause
            // while running.
            if(IsPause == true)
            {
                IsPause = false;
                btnPause.Content = "Pause";
            }
            else
            {
                IsPause = true;
                btnPause.Content = "Run";
            }
        }
    }
}
