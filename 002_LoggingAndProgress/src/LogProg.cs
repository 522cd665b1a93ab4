/*
 * Routes each message to an optional log file and to a styled RichTextBox, and drives a
 * ProgressBar from extraction states or plain counts. The rtb_Progress setter builds the style
 * manager that every rtbAdd call uses, so the box must be assigned before any message is written,
 * including the one createLogFile writes. Until createLogFile has chosen a file, messages reach
 * only the box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ManagerTextStyle;
using Extensions;
using xLab.Enums;

namespace LoggingAndProgress
{
    public class LogProg
    {
        /// <summary>
        /// Null until rtb_Progress is assigned, so rtbAdd throws before then.
        /// </summary>
        TextStyleManager tsm;

        /// <summary>
        /// Stays null until createLogFile runs with a non-blank folder; while it is blank, both
        /// rtbAdd overloads skip the file.
        /// </summary>
        string m_LogFile;

        private string LogFilePath_ = string.Empty;
        public string m_LogFilePath
        {
            get
            {
                return LogFilePath_;
            }
            set
            {
                LogFilePath_ = value;
            }
        }

        private RichTextBox rtb_;
        public RichTextBox rtb_Progress
        {
            get
            {
                return rtb_;
            }
            set
            {
                rtb_ = value;
                // Each newly assigned box gets its own manager bound to that box.
                tsm = new TextStyleManager(rtb_);
            }

        } // RichTextCtrl

        private ProgressBar pb_;
        public ProgressBar Pb
        {
            get
            {
                return pb_;
            }
            set
            {
                pb_ = value;
            }

        } // Progress Bar Control 

        public void createLogFile(string type_)
        {
            // With a blank folder, no file is chosen and any earlier m_LogFile stays in use.
            if (!string.IsNullOrWhiteSpace(m_LogFilePath))
            {
                // The name is stamped to the minute, e.g. type "Zip" at 14:05 on 3 March 2024
                // gives "Zip-202403031405.log"; two calls within one minute share a file.
                var logFileName = type_ + "-" + (DateTime.Now.ToString("yyyyMMddHHmm")) + ".log";
                // Creates the folder on first use, so callers can name one that does not exist
                // yet.
                if (!System.IO.Directory.Exists(m_LogFilePath)) { System.IO.Directory.CreateDirectory(m_LogFilePath); }
                m_LogFile = Path.Combine(m_LogFilePath, logFileName);
                rtbAdd("Log File Created at: " + m_LogFile);
            }
        }

        public void rtbAdd(string text_, bool error_ = false)
        {
            if (!String.IsNullOrWhiteSpace(m_LogFile))
            {
                // Each call opens, appends and closes the file, writing the raw text without a
                // time stamp.
                File.AppendAllText(m_LogFile, (text_ + Environment.NewLine));
            }
            // error_ only picks the manager's Error style over Default; the file line is the same.
            if (error_) { tsm.rtbAdd(rtb_Progress, text_, tsm.Error, true); }
            else tsm.rtbAdd(rtb_Progress, text_, tsm.Default, true);


        } // end rtbAdd()

        public void rtbAdd(string text_, TextStyle style_)
        {
            if (!String.IsNullOrWhiteSpace(m_LogFile))
            {
                File.AppendAllText(m_LogFile, (text_ + Environment.NewLine));
            }
            tsm.rtbAdd(rtb_Progress, text_, style_, true);

        } // end rtbAdd()

        public void ResetProgress(int max_)
        {
            Pb.Reset(max_);
        }

        public void IncProgress(State state, string msg, long totalFiles, long filesExtracted)
        {
            // Opening calls Reset with 100, Extracting hands the counts to Inc, Completed fills
            // the bar, and other states do nothing. Blank messages are skipped except on
            // Cancelled, which always logs msg as an error.
            switch (state)
            {
                case State.Opening:
                    Pb.Reset(100);
                    if (!String.IsNullOrWhiteSpace(msg)) { rtbAdd(msg); }
                    break;
                case State.Extracting:
                    Pb.Inc(state, msg, totalFiles, filesExtracted);
                    if (!String.IsNullOrWhiteSpace(msg)) { rtbAdd(msg); }
                    break;
                case State.Cancelled:
                    rtbAdd(msg, true);
                    break;
                case State.Completed:
                    Pb.Value = Pb.Maximum;
                    if (!String.IsNullOrWhiteSpace(msg)) { rtbAdd(msg); }
                    break;
                default:
                    break;
            }
        }

        public void IncProgress(int progressPercent)
        {
            // Values at or above Maximum are ignored, e.g. with Maximum 100, passing 100 leaves
            // the bar where it was.
            if (progressPercent < Pb.Maximum)
            {
                Pb.Value = progressPercent;
                Pb.Refresh();
            }
        }

        public void IncProgress()
        {
            // Steps by one and stops at Maximum; Refresh repaints the bar at once.
            if (Pb.Value < Pb.Maximum)
            {
                Pb.Value = Pb.Value + 1;
                Pb.Refresh();
            }
        }
    }


} // namespace
