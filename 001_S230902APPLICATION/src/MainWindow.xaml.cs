/*
 * Plays back a recorded word file through port 3 of the connected U2004 and keeps the recorded
 * spacing between words. The view model parses the file into words with relative gaps, holds the
 * bound UI state, and each time it is polled moves the words that are due into PlaybackBuffer.
 * Speed, file and progress-position changes from the UI are passed as request fields, which the
 * background DataWorker loop reads about once a millisecond and applies. The loop then sends the
 * buffer to the hardware in groups of up to eight words. Connecting stops any running worker,
 * shows ConnectWindow, and starts a new worker only when a hardware interface was left in
 * App.S2309.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Diagnostics;

namespace S2309_02_APPLICATION
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the window's DataContext. Its properties are written from both the UI thread
        /// and the worker thread.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// One recorded word, together with its delay after the previous word in tenths of a
            /// millisecond. The first record's delay is 0.
            /// </summary>
            public class PlaybackRecord
            {
                public Int32 TenthsMillisecondsGap;
                public UInt32 Value;
            }

            private bool playbackFileIsLooped;
            public bool PlaybackFileIsLooped
            {
                get { return playbackFileIsLooped; }
                set { playbackFileIsLooped = value; NotifyPropertyChange("PlaybackFileIsLooped"); }
            }

            private bool _is_run = true;
            public bool IsRun
            {
                get { return _is_run; }
                set
                {
                    // Pausing or resuming clears the timing reference before the flag changes, so
                    // on resume the first GetPlaybackBuffer call only restarts the clock and the
                    // paused interval is not replayed as a burst of words, even when the worker
                    // was mid-call at the pause.
                    this.lastPlaybackRecordTime = DateTime.MinValue;
                    _is_run = value;
                    if (_is_run == true)
                    {
                        this.StopRunIconSource = ".\\Images\\PauseButton.png";
                        this.StopRunToolTip = "press to pause this port...";
                    }
                    else
                    {
                        this.StopRunIconSource = ".\\Images\\PlayButton.png";
                        this.StopRunToolTip = "press to run this port...";
                    }
                    NotifyPropertyChange("IsRun");
                }
            }

            private string _stopRunIconSource;
            public string StopRunIconSource
            {
                get { return _stopRunIconSource; }
                set { _stopRunIconSource = value; NotifyPropertyChange("StopRunIconSource"); }
            }

            private string _stopRunToolTip;
            public string StopRunToolTip
            {
                get { return _stopRunToolTip; }
                set { _stopRunToolTip = value; NotifyPropertyChange("StopRunToolTip"); }
            }

            /// <summary>
            /// Setting this only updates the icon and tooltip; the hardware speed changes only when
            /// SpeedChangeRequest is also set.
            /// </summary>
            private bool _is_hs = true;
            public bool IsHs
            {
                get { return _is_hs; }
                set
                {
                    _is_hs = value;
                    if (_is_hs == true)
                    {
                        this.SpeedIconSource = ".\\Images\\HsButton.png";
                        this.SpeedToolTip = "press to change to low speed...";
                    }
                    else
                    {
                        this.SpeedIconSource = ".\\Images\\LsButton.png";
                        this.SpeedToolTip = "press to change to high speed...";
                    }
                    NotifyPropertyChange("IsHs");
                }
            }

            private string _speedIconSource;
            public string SpeedIconSource
            {
                get { return _speedIconSource; }
                set { _speedIconSource = value; NotifyPropertyChange("SpeedIconSource"); }
            }

            private string _speedToolTip;
            public string SpeedToolTip
            {
                get { return _speedToolTip; }
                set { _speedToolTip = value; NotifyPropertyChange("SpeedToolTip"); }
            }


            private string filePath = "<-   [choose file]";
            public string FilePath
            {
                get { return filePath; }
                set { filePath = value; NotifyPropertyChange("FilePath"); }
            }

            private string fileDuration = "duration:";
            public string FileDuration
            {
                get { return fileDuration; }
                set { fileDuration = value; NotifyPropertyChange("FileDuration"); }
            }

            /// <summary>
            /// Index of the next word to send. It is written by GetPlaybackBuffer, by the worker
            /// when it applies a progress-bar request, and by loading.
            /// </summary>
            private int playbackIndex = 0;
            public int PlaybackIndex
            {
                get { return playbackIndex; }
                set { playbackIndex = value; NotifyPropertyChange("PlaybackIndex"); }
            }

            /// <summary>
            /// Count of loaded words. 0 means nothing is loaded.
            /// </summary>
            private int progressMax = 0;
            public int ProgressMax
            {
                get { return progressMax; }
                set { progressMax = value; NotifyPropertyChange("ProgressMax"); }
            }


            /// <summary>
            /// DateTime.MinValue means the playback clock is not started. Otherwise it is the time
            /// at which the last sent word was due.
            /// </summary>
            private DateTime lastPlaybackRecordTime = DateTime.MinValue;
            public List<PlaybackRecord> PlaybackRecording = new List<PlaybackRecord>();
            /// <summary>
            /// Filled by GetPlaybackBuffer and drained by DataWorker.
            /// </summary>
            public List<uint> PlaybackBuffer = new List<uint>();

            /// <summary>
            /// Loads FilePath, one word per comma-separated line. Field 0 is the time of day and
            /// field 3 is a hex value whose first two characters are skipped. Loading always leaves
            /// playback paused at index 0. Any error clears the whole recording instead of keeping
            /// the lines read so far.
            /// </summary>
            public void OpenPlaybackRecording()
            {
                this.PlaybackIndex = 0;
                int previousTime = 0;
                IsRun = false;
                int firstTime = -1;
                int nextTime = 0;

                try
                {
                    this.PlaybackRecording.Clear();
                    this.ProgressMax = 0;
                    using (FileStream fs = File.OpenRead(this.FilePath))
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                // A line with fewer than four fields throws here, and the catch
                                // below clears everything.
                                List<string> fields = line.Split(new char[] { ',' }).ToList();
                                PlaybackRecord aRecord = new PlaybackRecord();
                                aRecord.Value = Convert.ToUInt32(fields[3].Substring(2), 16);

                                nextTime = GetTenthsMillisecondsFromZulu(fields[0]);
                                if (nextTime == -1)
                                {
                                    System.Windows.MessageBox.Show("time stamps not compatible in this recording");
                                    this.PlaybackRecording.Clear();
                                    this.ProgressMax = 0;
                                    this.PlaybackIndex = 0;
                                    this.IsRun = false;
                                    break;
                                }

                                // The first word's time is kept as firstTime for the duration
                                // text.
                                if (this.PlaybackRecording.Count == 0)
                                {
                                    aRecord.TenthsMillisecondsGap = 0;
                                    firstTime = nextTime;
                                }
                                else
                                {
                                    // A time earlier than the previous one is taken as a crossing
                                    // of midnight, and 864000000 tenths of a millisecond is one
                                    // day. For example, previous 23:59:59.9990 = 863999990 and
                                    // next 00:00:00.0005 = 5 becomes 864000005, a gap of 15.
                                    while (nextTime < previousTime)
                                    {
                                        nextTime += 864000000;
                                    }
                                    // 36000000 tenths of a millisecond is one hour; a larger gap
                                    // rejects the file.
                                    if (nextTime - previousTime > 36000000)
                                    {
                                        System.Windows.MessageBox.Show("too large gaps in recording");
                                        this.PlaybackRecording.Clear();
                                        this.ProgressMax = 0;
                                        this.PlaybackIndex = 0;
                                        this.IsRun = false;
                                        break;
                                    }
                                    aRecord.TenthsMillisecondsGap = nextTime - previousTime;
                                }
                                // previousTime stays in the unwrapped timeline, so later midnight
                                // crossings keep adding whole days.
                                previousTime = nextTime;
                                this.PlaybackRecording.Add(aRecord);
                                this.ProgressMax++;
                            }
                        }
                    }
                }
                catch
                {
                    System.Windows.MessageBox.Show("this recording may have been modified or is not compatible");
                    this.PlaybackRecording.Clear();
                    this.ProgressMax = 0;
                    this.PlaybackIndex = 0;
                    this.IsRun = false;
                }
                this.FileDuration = "duration: ";
                if (this.ProgressMax != 0)
                {
                    // Whole seconds by integer division. For example, 12:00:00.0000 to
                    // 12:00:02.5000 is 25000 / 10000 = 2 seconds.
                    this.FileDuration = this.FileDuration + ((previousTime - firstTime) / 10000).ToString() + " seconds,  " + this.ProgressMax.ToString() + " words";
                }
            }

            /// <summary>
            /// The first call after the clock was reset starts the clock, drops any buffered words
            /// and returns nothing. Later calls emit each word whose gap fits in the elapsed time.
            /// For example, with 25 tenths elapsed and gaps of 10, 10 and 10, two words are
            /// emitted, the reference moves 2 ms forward, and the 5 tenths left over count toward
            /// the third word.
            /// </summary>
            public void GetPlaybackBuffer()
            {
                if (this.IsRun == false)
                {
                    return;
                }
                if (this.PlaybackRecording.Count == 0)
                {
                    return;
                }

                if (lastPlaybackRecordTime == DateTime.MinValue)
                {
                    lastPlaybackRecordTime = DateTime.Now;
                    this.PlaybackBuffer.Clear();
                    return;
                }


                DateTime now = DateTime.Now;

                // Elapsed time is scaled to tenths of a millisecond to match TenthsMillisecondsGap.
                double tenthsMillisecondsElapsed = now.Subtract(lastPlaybackRecordTime).TotalMilliseconds * 10;
                while (true)
                {

                    // PlaybackIndex must be below Count. Loading resets it to 0, and progress-bar
                    // requests are kept under the bar's maximum.
                    PlaybackRecord aRecord = this.PlaybackRecording[this.PlaybackIndex];
                    if (tenthsMillisecondsElapsed < aRecord.TenthsMillisecondsGap)
                    {
                        break;
                    }
                    // The reference moves on by the word's gap, not to now, so time left over
                    // past this gap counts toward the next word.
                    lastPlaybackRecordTime = lastPlaybackRecordTime.AddTicks(aRecord.TenthsMillisecondsGap * (TimeSpan.TicksPerMillisecond / 10));
                    tenthsMillisecondsElapsed -= aRecord.TenthsMillisecondsGap;

                    this.PlaybackBuffer.Add(aRecord.Value);

                    // After the last word of an unlooped recording, playback stops and rewinds.
                    // Setting IsRun false also resets the clock.
                    if ((this.PlaybackIndex == (this.PlaybackRecording.Count - 1)) && (this.PlaybackFileIsLooped == false))
                    {
                        this.PlaybackIndex = 0;
                        this.IsRun = false;
                        break;
                    }
                    // When looped, the index wraps to 0. Because the first record's gap is 0, the
                    // first word is emitted right after the last one.
                    this.PlaybackIndex = (this.PlaybackIndex + 1) % this.PlaybackRecording.Count;
                }
            }

            /// <summary>
            /// Parses "hh:mm:ss" where the seconds field is two digits, one separator character and
            /// four digits. For example, "01:02:03.4567" gives 4567 + 30000 + 1200000 + 36000000 =
            /// 37234567. Any parse or substring failure returns -1, which the loader treats as an
            /// incompatible file.
            /// </summary>
            public int GetTenthsMillisecondsFromZulu(string zulu)
            {
                try
                {
                    List<string> fields = zulu.Split(new char[] { ':' }).ToList();
                    int hours = Int32.Parse(fields[0]);
                    int minutes = Int32.Parse(fields[1]);
                    int seconds = Int32.Parse(fields[2].Substring(0, 2));
                    int tenthsMilliseconds = Int32.Parse(fields[2].Substring(3, 4));

                    return tenthsMilliseconds + seconds * 10000 + minutes * 10000 * 60 + hours * 10000 * 60 * 60;
                }
                catch
                {
                    return -1;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raised on whichever thread set the property, including the worker thread.
            /// </summary>
            protected void NotifyPropertyChange(String propertyName)
            {
                if (this.PropertyChanged != null)
                {

                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        };
        /// <summary>
        /// Set by OpenButton_Click and cleared by the worker after it loads the file.
        /// </summary>
        private bool FileChangeRequest = false;
        private System.Threading.Thread DataWorkerThread;
        private ViewModel MainViewModel = new ViewModel();
        /// <summary>
        /// Starts true so the worker's first pass sets the port speed from IsHs.
        /// </summary>
        bool SpeedChangeRequest = true;
        bool RunChangeRequest = true;
        /// <summary>
        /// -1 means no pending seek; any other value is a PlaybackIndex for the worker to apply.
        /// </summary>
        Int32 ProgressPositionRequest = -1;

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = MainViewModel;


        }

        /// <summary>
        /// Runs until its thread is aborted by DisconnectButton_Click. It sets odd parity for each
        /// of the 256 values of PutParity's second argument on port 3 and starts the port before
        /// the loop begins.
        /// </summary>
        public void DataWorker()
        {
            for (uint i = 0; i < 256; i++)
            {
                App.S2309.Hardware_Interface.PutParity(U2004_11_Dll_Library.U2004.A429Port.Port3, i, U2004_11_Dll_Library.U2004.A429Parity.Odd);
            }
            App.S2309.Hardware_Interface.PortStart(U2004_11_Dll_Library.U2004.A429Port.Port3);

            while (true)
            {
                // The 1 ms sleep paces the loop. Timing accuracy comes from GetPlaybackBuffer's
                // elapsed-time arithmetic, not from this sleep.
                System.Threading.Thread.Sleep(1);
                // The seek is applied here, between GetPlaybackBuffer calls, so the index does not
                // change on this thread in the middle of a call.
                if (ProgressPositionRequest != -1)
                {
                    this.MainViewModel.PlaybackIndex = ProgressPositionRequest;
                    ProgressPositionRequest = -1;
                }
                if (SpeedChangeRequest == true)
                {
                    if (this.MainViewModel.IsHs == true)
                    {
                        App.S2309.Hardware_Interface.PortHs(U2004_11_Dll_Library.U2004.A429Port.Port3);
                    }
                    else
                    {
                        App.S2309.Hardware_Interface.PortLs(U2004_11_Dll_Library.U2004.A429Port.Port3);
                    }
                    SpeedChangeRequest = false;
                }

                if (RunChangeRequest == true)
                {
                    RunChangeRequest = false;
                }

                if (this.FileChangeRequest == true)
                {
                    // Loading runs on the worker thread and leaves IsRun false, so playback waits
                    // for the user to press run.
                    this.MainViewModel.OpenPlaybackRecording();
                    this.FileChangeRequest = false;
                }

                if (this.MainViewModel.IsRun == true)
                {
                    this.MainViewModel.GetPlaybackBuffer();
                }

                // Each pass sends at most 256 groups of at most 8 words, which is 2048 words.
                // Words left over stay in the buffer for the next pass. GetRange passes a copy, so
                // removing the sent words afterwards does not alter the list that was handed to
                // the call.
                if (this.MainViewModel.PlaybackBuffer.Count != 0)
                {
                    for (int i = 0; i < 256; i++)
                    {
                        int holdSize = this.MainViewModel.PlaybackBuffer.Count;
                        if (holdSize > 8)
                        {
                            holdSize = 8;
                        }
                        if (holdSize == 0)
                        {
                            break;
                        }
                        App.S2309.Hardware_Interface.TxWordUnBlocked(U2004_11_Dll_Library.U2004.A429Port.Port3, this.MainViewModel.PlaybackBuffer.GetRange(0, holdSize));
                        this.MainViewModel.PlaybackBuffer.RemoveRange(0, holdSize);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the product version, then opens the connect dialog at once.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            VersionLabel.Content = verInfo.ProductVersion;
            ConnectionButton_Click(null, null);
        }

        /// <summary>
        /// Aborts the worker and closes the comm port, waiting 2 s after each step.
        /// Hardware_Interface is left set. Any exception is reported in a message box rather than
        /// thrown.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ConnectionText.Text = "U2004 Playback Host  [disconnected]";
                this.DisconnectButton.Opacity = 0.6;

                if (DataWorkerThread != null)
                {
                    if (DataWorkerThread.IsAlive == true)
                    {
                        DataWorkerThread.Abort();
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                if (App.S2309.Hardware_Interface != null)
                {
                    App.S2309.Hardware_Interface.CommPort.Close();
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch
            {
                System.Windows.MessageBox.Show("unexpected error attempting to disconnect hardware");
            }
        }
        /// <summary>
        /// Dims the window, disconnects, resets the view to high speed and paused, then blocks on
        /// the modal ConnectWindow. A new worker starts only if the dialog left an interface.
        /// </summary>
        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0.7;
            DisconnectButton_Click(null, null);

            MainViewModel.IsHs = true;
            MainViewModel.IsRun = false;
            ConnectWindow newWindow = new ConnectWindow();
            newWindow.ShowDialog();

            if (App.S2309.Hardware_Interface != null)
            {
                DataWorkerThread = new System.Threading.Thread(new System.Threading.ThreadStart(DataWorker));
                DataWorkerThread.IsBackground = true;
                DataWorkerThread.Start();
            }
            // The serial number shown is whatever ConnectWindow stored, even if the connect
            // failed.
            this.ConnectionText.Text = "U2004 Playback Host    u20004 - " + App.S2309.SerialNumber;
            this.Opacity = 1;

        }
        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Lets the borderless window be dragged from anywhere. Exceptions from DragMove are
        /// ignored.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
            catch
            {

            }
        }

        private void StopRunButton_Click(object sender, RoutedEventArgs e)
        {
            // IsRun is toggled directly from the UI thread. Its setter resets the clock, so
            // playback resumes without a burst of words.
            MainViewModel.IsRun = !MainViewModel.IsRun;
            RunChangeRequest = true;
        }
        private void SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            // The worker sends PortHs or PortLs on its next pass.
            MainViewModel.IsHs = !MainViewModel.IsHs;
            SpeedChangeRequest = true;
        }

        /// <summary>
        /// Only stores the path. The file is read on a later worker pass, so it is not loaded while
        /// no worker is running.
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "open a arinc 429 recording";
            dlg.DefaultExt = ".txt";
            dlg.Filter = "interconnect definition (.txt)|*.txt";

            System.Windows.Application.Current.MainWindow.Opacity = 0.7;
            bool? result = dlg.ShowDialog();
            System.Windows.Application.Current.MainWindow.Opacity = 1;
            if (result == true)
            {
                this.MainViewModel.FilePath = dlg.FileName;
                FileChangeRequest = true;
            }
        }

        /// <summary>
        /// Maps the click linearly onto the bar's range. For example, width 200, a click at 50,
        /// minimum 0 and maximum 1000 give 250. Only values strictly inside the range are accepted,
        /// so the requested index stays below Maximum.
        /// </summary>
        private void RecordingProgressBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.ProgressBar progBar = sender as System.Windows.Controls.ProgressBar;
            if (progBar != null)
            {
                var p = e.GetPosition(progBar);
                int newValue = Convert.ToInt32(p.X / progBar.ActualWidth * (progBar.Maximum - progBar.Minimum) + progBar.Minimum);

                if ((newValue > progBar.Minimum) && (newValue < progBar.Maximum))
                {
                    ProgressPositionRequest = newValue;
                }
            }
        }
    }
}
