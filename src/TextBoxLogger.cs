/*
 * Shows messages in a WinForms text box, each new line starting with a timestamp, and can also
 * append the same text to a file. A shared newEntry flag lets Log continue the current line and
 * LogLine end it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace LaserPanelUserControl {
    public class TextBoxLogger {
        public static readonly int MAX_LOG_LINES = 25;

        public TextBox output;
        /// <summary>
        /// Tells the next Log or LogLine call to add a timestamp first; Log clears it and LogLine
        /// sets it.
        /// </summary>
        private bool newEntry = true;
        private string filePath = "log.txt";
        /// <summary>
        /// Until setFileLogging(true) is called, writeToFile does nothing.
        /// </summary>
        private bool logToFile = false;

        public TextBoxLogger(TextBox output) {
            this.output = output;
            newEntry = true;
        }

        public void setFilePath(string path) {
            filePath = path;
        }

        public void setFileLogging(bool logToFile) {
            this.logToFile = logToFile;
        }

        private void writeToFile(string msg) {
            if(logToFile) {
                File.AppendAllText(filePath, msg);
            }
        }

        public void Log(string msg) {
            if (newEntry) {
                output.Text += DateTime.Now.ToString() + ": ";
                writeToFile(DateTime.Now.ToString() + ": ");
                newEntry = false;
            }
            output.Text += msg;
            writeToFile(msg);
        }

        public void LogLine(string msg) {
            if (newEntry) {
                output.Text += DateTime.Now.ToString() + ": ";
                writeToFile(DateTime.Now.ToString() + ": ");
            }
            output.Text += msg + "\r\n";
            writeToFile(msg + "\r\n");
            newEntry = true;

            // Removes the oldest line until at most MAX_LOG_LINES remain. Only LogLine trims, so
            // text added with Log alone is not cut.
            while (output.Lines.Length > MAX_LOG_LINES) {
                output.Lines = output.Lines.Skip(1).ToArray();
            }
        }

    }
}
