/*
 * Shows and edits the ARINC 429 traffic of one port in WPF. A429ViewModel keeps a cache of 1024
 * A429Word slots indexed by label*4+SDI. Update applies buffered A429Record words to that cache
 * and stages new rows, which ProcessNewActiveWords then moves into ActiveWords. Assigning an ICD
 * element to XmlDefinition resets the slots, gives each defined word its name, rate, parity and
 * parameters, and queues it in A429WordsToAdd. The A429_Layout control binds to that view model,
 * and its button, grid-edit and menu handlers turn user actions into add, remove and update
 * requests on the view model's lists. GetLogRecords decodes the retained Records into text lines
 * for saving, and holding Ctrl while choosing an ICD also writes a C union header for the bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using SharedMemory;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for A429_Layout.xaml
    /// </summary>
    public partial class A429_Layout : UserControl
    {
        /// <summary>
        /// Each reminder is shown once per control instance: after the first message the flag stays
        /// true for the life of this A429_Layout.
        /// </summary>
        bool addButtonReminder = false;
        bool removeButtonReminder = false;
        /// <summary>
        /// One received 32-bit ARINC 429 word with its timestamp; the bit-field properties read and
        /// write slices of Word in place. Example: Word 0x60000283 gives Label 0x83 (octal 203),
        /// Sdi 2, Ssm 3 and Parity 0.
        /// </summary>
        public class A429Record
        {
            /// <summary>
            /// Construct a 429 record
            /// </summary>
            public A429Record(uint word, DateTimeOffset time)
            {
                Word = word;
                Time = time;
            }

            public uint Word { get; set; }
            /// <summary>
            /// Each setter masks the incoming value to the field width before merging it, so an
            /// oversized value cannot spill into neighbouring bits; setting Sdi to 5, for example,
            /// stores 5 &amp; 3 = 1.
            /// </summary>
            public uint Label { get { return Word & 0xff; } set { Word = (Word & 0xffffff00) | (value & 0xff); } }
            public uint Sdi { get { return (Word & 0x300)>>8; } set { Word = (Word & 0xfffffcff) | ((value & 0x3) << 8); } } 
            public uint Ssm { get { return (Word & 0x60000000)>>29; } set { Word = Word & 0x9fffffff | ((value & 0x3)<<29); } }
            public uint Parity { get { return (Word & 0x80000000) >> 31; } set { Word = Word & 0x7fffffff | ((value & 0x1) << 31); } }
            public DateTimeOffset Time { get; set; }
            public uint Ticks { get; set; } = 0;
        }

        /// <summary>
        /// Request for one word: the full word with label and SDI in the low 10 bits, its rate, its
        /// parity and whether its SDI bits split the label into separate slots. The handlers in
        /// this file use Rate 0 on remove requests and on the unique-SDI toggle request.
        /// </summary>
        public class Interface_A429Word
        {
            public uint Word { get; set; }
            public double Rate { get; set; }
            public A429Parity Parity { get; set; }
            public bool IsUniqueSdi { get; set; }
        }

        /// <summary>
        /// Both are set by the constructor, and only the save button uses them, to fetch the port's
        /// log records.
        /// </summary>
        public object Port { get; set; }
        public S2309_Interface HardwareInterface { get; set; }
        /// <summary>
        /// Per-port state behind an A429_Layout: the label/SDI cache, the buffers of received
        /// records, the ICD definition and the bindable button state. Each property change is
        /// raised through NotifyPropertyChange for the WPF bindings.
        /// </summary>
        public class A429ViewModel : INotifyPropertyChanged
        {
            public A429ViewModel(object hardware, object port, string name, bool is_tx_port)
            {
                Hardware = hardware;
                HardwarePort = port;
                IsRun = false;
                IsHs = true;
                Name = name;
                IsTxPort = is_tx_port;

                // 256 labels times 4 SDI values gives 1024 slots, and GetCache relies on the slot
                // index being label*4 + sdi.
                for (int i = 0; i < 1024; i = i + 1)
                {
                    Cache.Add(new A429Word(this));
                }

                ActiveWords = new ObservableCollection<A429Word>();
            }

            /// <summary>
            /// The ICD loader, Update and the layout's handlers append change requests to these
            /// lists; code in this file only adds to them and never reads or clears them.
            /// </summary>
            public List<Interface_A429Word> A429WordsToAdd = new List<Interface_A429Word>();
            public List<Interface_A429Word> A429WordsToRemove = new List<Interface_A429Word>();
            public List<Interface_A429Word> A429WordsToUpdate = new List<Interface_A429Word>();

            /// <summary>
            /// Applies buffered records to the cache, newest first. Walking the buffer backwards
            /// and marking each slot in isBufferedFlags means only the most recent record per slot
            /// is written to memory. Older records for the same slot are skipped but still counted
            /// by ComputeRate. Example: two records for label 203 at t1 and t2 apply t2 only, but
            /// both raise the count. The buffer is emptied at the end, so each record is handled
            /// once.
            /// </summary>
            public void Update()
            {              
                // One flag per cache slot, indexed label*4+sdi in the same way as the cache.
                bool[] isBufferedFlags = new bool[1024];

                for (int bufferI = UnProcessedRecordsBuffer.Count - 1; bufferI >= 0; bufferI--)
                {
                    A429Record record = UnProcessedRecordsBuffer[bufferI];
                    A429Word wd = GetCache(record.Label, record.Sdi);
                    bool isBuffered = isBufferedFlags[(int)record.Label * 4 + (int)record.Sdi];
                    // A label without unique SDI has a single slot, so every SDI value of that
                    // label checks and sets the flag of its sdi-0 slot.
                    if (!wd.IsUniqueSDI) isBuffered = isBufferedFlags[(int)record.Label*4];

                    if (!isBuffered)
                    {
                        // A slot whose row is being edited in the grid is not written, so the
                        // incoming record cannot overwrite the user's edit.
                        if (!wd.IsUserEditting)
                        {
                            // With a shared SDI, rows are deduplicated by label alone; with unique
                            // SDI, by the low 10 bits (label plus SDI). Both the staging list and
                            // ActiveWords are checked, so a row is not staged twice.
                            if (!wd.IsUniqueSDI)
                            {
                                if (!newActiveWords.Any(pred => pred.Label == wd.Label) &&
                                     !ActiveWords.Any(pred => pred.Label == wd.Label))
                                {
                                    newActiveWords.Add(wd);
                                }
                            }
                            else
                            {
                                if (!newActiveWords.Any(pred => (pred.Word & 0x3ff) == (wd.Word & 0x3ff)) &&
                                    !ActiveWords.Any(pred => (pred.Word & 0x3ff) == (wd.Word & 0x3ff)))
                                {
                                    newActiveWords.Add(wd);
                                }
                            }

                            if (wd.Memory.Setter == null) wd.Update(record, this);
                            if (wd.Memory.Setter != this)           // synchronize host memory with staged memory
                            {
                                // The request copies the memory as it stands before this record is
                                // applied, masked to 32 bits, together with the slot's rate,
                                // parity and SDI mode.
                                Interface_A429Word memory = new Interface_A429Word
                                {
                                    Word = (uint)(wd.Memory.Memory & 0xffffffff),
                                    Rate = wd.Rate,
                                    Parity = wd.Parity,
                                    IsUniqueSdi = wd.IsUniqueSDI
                                };
                                A429WordsToUpdate.Add(memory);
                            }

                            wd.Update(record, this);
                        }
                        // The flag is also set for an edited slot, so older records for it in this
                        // batch are skipped as well.
                        if (wd.IsUniqueSDI) isBufferedFlags[(int)record.Label * 4 + (int)record.Sdi] = true;
                        else isBufferedFlags[(int)record.Label * 4] = true;
                    }
                    // This runs for every record, including skipped older ones and edited slots,
                    // so the rate counts all traffic seen for the slot.
                    wd.ComputeRate();
                }
                UnProcessedRecordsBuffer.Clear();
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// The ICD bus element. Assigning a bus element configures the slots, and assigning
            /// null resets them; IcdName reads this element's name attribute.
            /// </summary>
            XElement xmlDefinition = null;
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                // First clears the slots' definitions, then configures the matching slot for each
                // a429Word child and queues an add request for it. Any exception shows an "icd
                // fault" message and sets the definition to null, while the slots reset and the
                // requests queued before the failure stay as they are.
                // NotifyPropertyChange("IcdName") runs in both cases.
                set
                {
                    try
                    {
                        xmlDefinition = value;

                        // This loop looks slots up through GetCache, so it reaches each label's
                        // base slot and clears its parameters and unique-SDI flag. The loop over
                        // Cache below then visits all 1024 slots directly.
                        for (uint labeli = 0; labeli < 256; labeli = labeli + 1)
                            for (uint sdii = 0; sdii < 4; sdii = sdii + 1)
                            {
                                A429Word wd = GetCache(labeli, sdii);
                                wd.Memory.Parameters.Clear();
                                wd.XmlDefinition = null;
                                wd.IsUniqueSDI = false;
                            }

                        if (xmlDefinition != null)
                        {
                            // Only a transmit port takes its speed from the ICD: "Low" selects low
                            // speed, and any other or missing value selects high speed. Receive
                            // ports keep their current IsHs.
                            if (IsTxPort)
                            {
                                IsHs = true;
                                if ((XmlDefinition.Attribute("speed") != null) && (XmlDefinition.Attribute("speed").Value == "Low")) IsHs = false;
                            }

                            // configure the empty cache words...
                            for (int i = 0; i < Cache.Count; i = i + 1)
                            {
                                Cache[i].XmlDefinition = null;
                            }

                            // configure the new word contents
                            foreach (XElement a429Word in XmlDefinition.Elements("a429Word"))
                            {
                                // Label and SDI text pass through Utilities.PythonValueConverter
                                // before Convert.ToUInt32. A missing label attribute throws into
                                // the catch below.
                                uint label = Convert.ToUInt32(Utilities.PythonValueConverter(a429Word.Attribute("label").Value));

                                A429Parity parity = A429Parity.Odd;
                                // If the attribute exists but does not parse, TryParse leaves
                                // parity at default(A429Parity), which is Even (0), not Odd.
                                // Numeric text such as "2" parses to the matching member (None).
                                if (a429Word.Attribute("parity") != null) Enum.TryParse<A429Parity>(a429Word.Attribute("parity").Value, out parity);

                                uint sdi = 0;
                                // An sdi attribute on any word switches its whole label to four
                                // separate slots, including for other words with the same label.
                                if (a429Word.Attribute("sdi") != null)
                                {
                                    sdi = Convert.ToUInt32(Utilities.PythonValueConverter(a429Word.Attribute("sdi").Value));
                                    SetCacheIsUniqueSdi(label, true);
                                }
                                // Words without a rate attribute are requested at 10.
                                ushort rate = 10;
                                if (a429Word.Attribute("rate") != null)
                                {
                                    rate = Convert.ToUInt16(Utilities.PythonValueConverter(a429Word.Attribute("rate").Value));
                                }
                                // The lookup happens after the unique flag is set, so a word with
                                // an sdi attribute lands in its own slot, label*4+sdi.
                                A429Word wd = GetCache(label, sdi);
                                wd.XmlDefinition = a429Word;

                                // The request word takes its upper 22 bits from the base slot's
                                // memory and its low 10 bits from the ICD's SDI and label.
                                // Example: label 131 (octal 203) with sdi 2 puts 0x283 in the low
                                // 10 bits.
                                uint word = (sdi << 8) | (label & 0xff);
                                uint update_word = GetCache(label, 0).Word & 0xfffffc00 | (word & 0x3ff);
                                Interface_A429Word added_word = new Interface_A429Word()
                                {
                                    Word = update_word,
                                    Rate = rate,
                                    Parity = parity,
                                    IsUniqueSdi = wd.IsUniqueSDI
                                };
                                A429WordsToAdd.Add(added_word);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("icd fault + \n" + e.Message);
                        xmlDefinition = null;
                    }
                    NotifyPropertyChange("IcdName");
                }
            }

            /// <summary>
            /// Bound display name. A missing name attribute is caught and shown as the error text.
            /// </summary>
            public string IcdName
            {
                get
                {
                    try
                    {
                        if (xmlDefinition != null)
                        {
                            return xmlDefinition.Attribute("name").Value;
                        }
                        return "[no icd selected]";
                    }
                    catch { return "[error with icd]"; }
                }
            }

            /// <summary>
            /// Write-only: assigning a path loads an element through Utilities.GetXmlFromIcdPath,
            /// passing "a429Bus" and this port's Name. The result goes to XmlDefinition, which runs
            /// the full reconfiguration.
            /// </summary>
            public string IcdPath { set { XmlDefinition = Utilities.GetXmlFromIcdPath(value, "a429Bus", Name); } }

            public object Hardware { get; set; }
            public object HardwarePort { get; set; }
            bool _is_run;
            /// <summary>
            /// Every assignment, even one that keeps the value, refreshes the icon and tooltip and
            /// resets StopRunOpacity to 1. The click handler dims the button to 0.6 right after
            /// toggling, so the dimmed look lasts until the next assignment.
            /// </summary>
            public bool IsRun
            {
                get { return _is_run; }
                set
                {
                    _is_run = value;
                    if (_is_run)
                    {
                        StopRunIconSource = ".\\Images\\PauseButton.png";
                        StopRunToolTip = "press to pause this port...";
                    }
                    else
                    {
                        StopRunIconSource = ".\\Images\\PlayButton.png";
                        StopRunToolTip = "press to run this port...";
                    }
                    StopRunOpacity = 1;
                    NotifyPropertyChange("IsRun");
                }
            }
            /// <summary>
            /// Set to true by the stop/run button click; nothing in this file sets it back.
            /// </summary>
            public bool IsRunUserEdit = false;
            bool _is_hs;
            /// <summary>
            /// Follows the same pattern as IsRun: each assignment refreshes the speed icon and
            /// tooltip and restores full opacity.
            /// </summary>
            public bool IsHs
            {
                get { return _is_hs; }
                set
                {
                    _is_hs = value;
                    if (_is_hs)
                    {
                        SpeedIconSource = ".\\Images\\HsButton.png";
                        SpeedToolTip = "press to change to low speed...";
                    }
                    else
                    {
                        SpeedIconSource = ".\\Images\\LsButton.png";
                        SpeedToolTip = "press to change to high speed...";
                    }
                    SpeedOpacity = 1;
                    NotifyPropertyChange("IsHs");
                }
            }
            /// <summary>
            /// Set to true by the speed button click; nothing in this file sets it back.
            /// </summary>
            public bool IsHsUserEdit = false;
            string _name;
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    NotifyPropertyChange("Name");
                }
            }
            /// <summary>
            /// Shown until something assigns Status.
            /// </summary>
            string _status = "initializing... ";
            public string Status
            {
                get { return _status; }
                set
                {
                    _status = value;
                    NotifyPropertyChange("Status");
                }
            }
            
            string _stopRunIconSource;
            public string StopRunIconSource
            {
                get { return _stopRunIconSource; }
                set
                {
                    _stopRunIconSource = value;
                    NotifyPropertyChange("StopRunIconSource");
                }
            }
            string _stopRunToolTip;
            public string StopRunToolTip
            {
                get { return _stopRunToolTip; }
                set
                {
                    _stopRunToolTip = value;
                    NotifyPropertyChange("StopRunToolTip");
                }
            }
            double _stopRunOpacity;
            public double StopRunOpacity
            {
                get { return _stopRunOpacity; }
                set
                {
                    _stopRunOpacity = value;
                    NotifyPropertyChange("StopRunOpacity");
                }
            }
            string _speedIconSource;
            public string SpeedIconSource
            {
                get { return _speedIconSource; }
                set
                {
                    _speedIconSource = value;
                    NotifyPropertyChange("SpeedIconSource");
                }
            }
            string _speedToolTip;
            public string SpeedToolTip
            {
                get { return _speedToolTip; }
                set
                {
                    _speedToolTip = value;
                    NotifyPropertyChange("SpeedToolTip");
                }
            }
            double _speedOpacity;
            public double SpeedOpacity
            {
                get { return _speedOpacity; }
                set
                {
                    _speedOpacity = value;
                    NotifyPropertyChange("SpeedOpacity");
                }
            }
            double _playbackButtonAngle;
            public double PlaybackButtonAngle
            {
                get { return _playbackButtonAngle; }
                set
                {
                    _playbackButtonAngle = value;
                    NotifyPropertyChange("PlaybackButtonAngle");
                }
            }
            string _playbackToolTip = "press to select playback file";
            public string PlaybackToolTip
            {
                get { return _playbackToolTip; }
                set
                {
                    _playbackToolTip = value;
                    NotifyPropertyChange("PlaybackToolTip");
                }
            }

            /// <summary>
            /// Set by the constructor. Only a transmit port reads the ICD speed attribute.
            /// </summary>
            public bool IsTxPort { get; set; }

            /// <summary>
            /// Holds records received but not yet applied by Update. Records is the retained
            /// history that GetLogRecords exports.
            /// </summary>
            public List<A429Record> UnProcessedRecordsBuffer = new List<A429Record>();
            public List<A429Record> Records = new List<A429Record>();

            /// <summary>
            /// Builds one comma-separated line per retained record: port name, 3-digit octal label,
            /// 8-digit lowercase hex word, then the slot's word name and each decoded parameter as
            /// name:value, plus units when present. Example: port "RX1" with word 0x60000283 starts
            /// "RX1,203,0x60000283". Each line keeps the record's own time.
            /// </summary>
            public List<S2309_Interface.LogRecord> GetLogRecords()
            {
                // Iterates a copy taken under the lock the data worker holds while it adds and
                // trims, so records added meanwhile do not break the enumeration.
                List<A429Record> recordsSnapshot;
                lock (Records) recordsSnapshot = Records.ToList<A429Record>();
                List<S2309_Interface.LogRecord> logRecords = new List<S2309_Interface.LogRecord>();
                foreach (A429Record record in recordsSnapshot)
                {
                    string new_log_record = Name + "," + Convert.ToString(record.Label, 8).PadLeft(3, '0') + "," + "0x" + Convert.ToString(record.Word, 16).ToLower().PadLeft(8, '0');

                    A429Word wd = GetCache(record.Label, record.Sdi);

                    if (wd != null)
                    {
                        new_log_record += "," + wd.Name;
                        // A fresh clone of the slot's definitions decodes this record's own word.
                        MemoryLocation now_rec = wd.Memory.Clone(this, 0);
                        now_rec.SetMemoryLocation(this, record.Word, DateTimeOffset.UtcNow);

                        foreach (var parameter in now_rec.Parameters)
                        {
                            new_log_record += "," + parameter.Name + ":" + parameter.ValueString;
                            if (parameter.Units != "") new_log_record = new_log_record + " " + parameter.Units;
                        }
                    }

                    S2309_Interface.LogRecord log = new S2309_Interface.LogRecord(record.Time, new_log_record);
                    logRecords.Add(log);
                }

                return logRecords;
            }

            /// <summary>
            /// The grid's rows. Update does not add to this collection directly; it stages rows in
            /// newActiveWords, and ProcessNewActiveWords moves them here.
            /// </summary>
            private ObservableCollection<A429Word> activeWords = new ObservableCollection<A429Word>();
            public ObservableCollection<A429Word> ActiveWords {
                get { return activeWords; }
                set
                {
                    activeWords = value;
                }
            }
            /// <summary>
            /// Staging list that Update fills and that ProcessNewActiveWords or ClearActiveWords
            /// empties.
            /// </summary>
            private List<A429Word> newActiveWords = new List<A429Word>();

            List<A429Word> Cache = new List<A429Word>();

            /// <summary>
            /// Returns null for a label above 255 or an SDI above 3. Otherwise it returns the base
            /// slot label*4, or slot label*4+sdi when the base slot is marked unique. Example:
            /// label 131 with sdi 2 uses slot 524, or 526 if the label is unique.
            /// </summary>
            public A429Word GetCache(uint label, uint sdi)
            {
                A429Word wd = null;
                if ((label < 256) && (sdi < 4))
                {
                    wd = Cache[(int)label * 4];
                    if (wd.IsUniqueSDI) wd = Cache[(int)label * 4 + (int)sdi];
                }
                return wd;
            }
            /// <summary>
            /// Sets all four slots of the label, so they agree with the base slot that GetCache
            /// checks. A label of 256 or more indexes past the list and throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            public void SetCacheIsUniqueSdi(uint label, bool isUnique)
            {
                for(uint i = 0; i < 4; i++)
                {
                    Cache[(int)label * 4 + (int)i].IsUniqueSDI = isUnique;
                }
            }

            /// <summary>
            /// Call after Update to publish the staged rows. It empties the staging list and raises
            /// a change for ActiveWords.
            /// </summary>
            public void ProcessNewActiveWords()
            {
                foreach (A429Word wd in newActiveWords)
                {
                    ActiveWords.Add(wd);
                }
                newActiveWords.Clear();
                NotifyPropertyChange("ActiveWords");
            }
            /// <summary>
            /// Empties both the visible and the staged rows, so a word reappears only when Update
            /// next sees a record for it.
            /// </summary>
            public void ClearActiveWords()
            {                
                ActiveWords.Clear();
                newActiveWords.Clear();
                NotifyPropertyChange("ActiveWords");
            }

            /// <summary>
            /// Scales every rate that ComputeRate publishes; 1.0 leaves the measured rate
            /// unchanged.
            /// </summary>
            public double RateFactor = 1.0;
        }

        /// <summary>
        /// Even is 0 and Odd is 1, so default(A429Parity) is Even.
        /// </summary>
        public enum A429Parity : byte { Odd = 1, Even = 0, None = 2 };
        /// <summary>
        /// One cache slot and grid row. Its 32-bit value lives in a memory location obtained from
        /// App.S2309.AppSharedMemory, and the string properties format that value for display.
        /// </summary>
        public class A429Word : INotifyPropertyChanged
        {
            public A429Word(A429ViewModel vm)
            {
                ViewModel = vm;
                // Each word allocates its own memory location when constructed, so each view model
                // creates 1024 of them.
                Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(vm);
            }
            /// <summary>
            /// Start of the current rate window. It begins at construction, so the first window
            /// also covers the time before the first word arrives.
            /// </summary>
            DateTime last_rate_time = DateTime.Now;
            double filtered_rate = 0;
            int word_count = 0;
            /// <summary>
            /// Counts words and publishes the rate once more than 5 s have passed. Example: 52
            /// words over a 5.2 s window give 52 / 5.2 = 10 Hz times RateFactor.
            /// </summary>
            public void ComputeRate()
            {
                word_count++;
                double elapsed_ms = DateTime.Now.Subtract(last_rate_time).TotalMilliseconds;
                // The rate is recomputed only when a word arrives after the window has ended. If
                // words stop arriving, Rate keeps its last value.
                if (elapsed_ms > 5000)
                {
                    last_rate_time = DateTime.Now;
                    filtered_rate = (word_count / (elapsed_ms / 1000.0)) * ViewModel.RateFactor;
                    Rate = Math.Round(filtered_rate, 1);
                    word_count = 0;
                    NotifyPropertyChange("Rate");
                }
            }
            bool is_user_editting = false;
            /// <summary>
            /// Writes the record into memory under the given setter, stamps the time and raises
            /// every display property that reads memory. Setting Opacity to 1 clears the 0.6
            /// dimming left by IsUserEditting.
            /// </summary>
            public void Update(A429Record record, object setter)
            {
                Opacity = 1;
                // The trailing Z is a literal character in this custom format and is appended
                // whatever the record's offset is.
                Time = record.Time.ToString("HH:mm:ss.fffZ");
                Memory.SetMemoryLocation(setter, record.Word, record.Time);

                NotifyPropertyChange("Word");
                NotifyPropertyChange("Label");
                NotifyPropertyChange("Hex");
                NotifyPropertyChange("Binary");
                NotifyPropertyChange("EngineeringUnits");
                NotifyPropertyChange("Time");
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public MemoryLocation Memory { get; set; }
            /// <summary>
            /// Reads memory on every access. The empty setters on this and the other display
            /// properties discard grid input; edits reach the word through Port_CellEditEnding and
            /// UserUpdateValue.
            /// </summary>
            public uint Word { get { return Convert.ToUInt32(Memory.Memory); } set { } }
            /// <summary>
            /// Octal label padded to 3 digits, with "-sdi" appended for unique-SDI words. Example:
            /// 0x283 on a unique label gives "203-2".
            /// </summary>
            public string Label { 
                get {
                    string label = Convert.ToString((Word & 0xff), 8).PadLeft(3, '0');
                    if (IsUniqueSDI) label = label + "-" + (((Word & 0x300) >> 8).ToString());
                    return label;
                }
                set { } }
            public string Hex { get {
                    string hex = "0x" + Convert.ToString(Word, 16).ToUpper().PadLeft(8, '0');
                    return hex;
                }
                set { } }
            /// <summary>
            /// Splits the word into groups of 1, 2, 3, 4, 4, 4, 4, 2 and 8 bits from bit 31 down:
            /// parity, SSM, the data bits 10-28 in five groups, SDI and label. Example: 0x60000283
            /// gives "0 11 000 0000 0000 0000 0000 10 10000011".
            /// </summary>
            public string Binary { get {
                    string binary =
                        Convert.ToString((Word >> 31) & 0x1, 2) + " " +
                        Convert.ToString((Word >> 29) & 0x3, 2).PadLeft(2, '0') + " " +
                        Convert.ToString((Word >> 26) & 0x7, 2).PadLeft(3, '0') + " " +
                        Convert.ToString((Word >> 22) & 0xf, 2).PadLeft(4, '0') + " " +
                        Convert.ToString((Word >> 18) & 0xf, 2).PadLeft(4, '0') + " " +
                        Convert.ToString((Word >> 14) & 0xf, 2).PadLeft(4, '0') + " " +
                        Convert.ToString((Word >> 10) & 0xf, 2).PadLeft(4, '0') + " " +
                        Convert.ToString((Word >>  8) & 0x3, 2).PadLeft(2, '0') + " " +
                        Convert.ToString((Word >>  0) & 0xff, 2).PadLeft(8, '0');
                    return binary;
                } set { } }
            /// <summary>
            /// Empty when the slot has no ICD name. Otherwise it is a header "Name (Parity)"
            /// followed by one line per parameter with its bit span, name and value, with the final
            /// newline removed. The Units edit path in UserUpdateValue parses this same text.
            /// </summary>
            public string EngineeringUnits { get {
                    string engineering_units = "";
                    if (Name != null)
                    {
                        engineering_units += Name + " (" + Parity.ToString() + ")\n";
                        foreach(var parameter in Memory.Parameters)
                        {
                            // The span runs from the first field's start bit to the last field's
                            // final bit. Example: one field at bit 11 with length 8 gives "18-11",
                            // and a single-bit field at 11 gives just "11", padded to 5
                            // characters.
                            uint stop_bit = parameter.Fields[parameter.Fields.Count - 1].Bit + parameter.Fields[parameter.Fields.Count - 1].Length - 1;
                            uint start_bit = parameter.Fields[0].Bit;
                            string bits = (stop_bit.ToString() + "-" + start_bit.ToString()).PadLeft(5);
                            if (stop_bit == start_bit)
                            {
                                bits = start_bit.ToString().PadLeft(5);
                            }
                            engineering_units += "  " + bits + " " + parameter.Name + ": ";
                            // A parameter with a non-default encoding shows Value and Units with
                            // no space between. Non-integer parameters show as a double; integer
                            // ones show the first matching enumeration description or the number
                            // with units. A failed conversion prints "ERROR" for that line only.
                            if (parameter.Encoding != default(SharedMemory.MemoryParameter.DataEncoding))
                            {
                                engineering_units += parameter.Value.ToString()+parameter.Units+ "\n";
                            }
                            else if(!parameter.IsInteger)
                            {
                                try
                                {
                                    double dVal = Convert.ToDouble(parameter.Value);
                                    engineering_units += (dVal.ToString() + " " + parameter.Units + "\n");
                                }
                                catch { engineering_units += "ERROR \n"; }
                            }
                            else
                            {
                                try
                                {
                                    long iVal = Convert.ToInt64(parameter.Value);
                                    if(parameter.Enumerations.Any(pred => pred.Value == iVal))
                                    {
                                        engineering_units += parameter.Enumerations.First(pred => pred.Value == iVal).Description + "\n";
                                    }
                                    else
                                    {
                                        engineering_units += iVal.ToString() + " " + parameter.Units + "\n";
                                    }
                                }
                                catch { engineering_units += "ERROR \n"; }
                            }
                        }
                        if (engineering_units != "") engineering_units = engineering_units.Substring(0, engineering_units.Length - 1);
                    }
                    return engineering_units;
                } set { } }
            public string Time { get; set; }
            public double Rate { get; set; }
            private double _opacity;
            /// <summary>
            /// Stays null until an ICD definition names this word; EngineeringUnits checks it.
            /// </summary>
            public string Name { get; set; }
            public bool IsUniqueSDI { get; set; }

            public bool ToggleIsUniqueSDI { get; set; }

            public A429Parity Parity { get; set; }

            public A429ViewModel ViewModel { get; set; }

            /// <summary>
            /// Setting either true or false dims the row to 0.6, and full opacity returns only when
            /// Update next writes a record. While true, A429ViewModel.Update skips this slot.
            /// </summary>
            public bool IsUserEditting { 
                get { return is_user_editting; } 
                set
                {
                    is_user_editting = value;
                    Opacity = 0.6;
                }
            }

            public double Opacity
            {
                get { return _opacity; }
                set
                {
                    _opacity = value;
                    NotifyPropertyChange("Opacity");
                }
            }
            XElement xmlDefinition = null;
            /// <summary>
            /// Assigning first resets the name, rate (to 10), parity (to Odd) and parameters, then
            /// reads the new element; null leaves those defaults. On an exception the definition
            /// becomes null, but values read before the failure remain.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    try
                    {
                        xmlDefinition = value;
                        Memory.Parameters.Clear();
                        Name = null;
                        Rate = 10;
                        Parity = A429Parity.Odd;
                        if (value != null)
                        {
                            if (value.Attribute("name") != null) Name = value.Attribute("name").Value;
                            if (value.Attribute("rate") != null)
                            {
                                Rate = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("rate").Value));
                            }
                            A429Parity parity;
                            if (value.Attribute("parity") != null && Enum.TryParse<A429Parity>(value.Attribute("parity").Value, out parity))
                            {
                                Parity = parity;
                            }
                            // Each parameter child is registered on this word's memory location
                            // through AppSharedMemory.
                            foreach (XElement a429Parameter in value.Elements("parameter"))
                            {
                                App.S2309.AppSharedMemory.AddNew_MemoryParameter(Memory, a429Parameter);
                            }
                        }
                    }
                    catch (Exception e)
                    {                        
                        xmlDefinition = null;
                        MessageBox.Show("icd error with a429word: \n" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The view model becomes the DataContext that the bindings and every handler below use;
        /// each handler checks its type before casting.
        /// </summary>
        public A429_Layout(S2309_Interface interface_, object port, A429ViewModel vm)
        {
            DataContext = vm;
            this.HardwareInterface = interface_;
            this.Port = port;
            InitializeComponent();
        }
        /// <summary>
        /// Flips IsRun and then dims the button to 0.6, after the IsRun setter has reset it to 1,
        /// and flags the change as a user edit.
        /// </summary>
        private void Port_StopRunButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429ViewModel pViewModel = (A429ViewModel)DataContext;
                pViewModel.IsRun = !pViewModel.IsRun;
                pViewModel.StopRunOpacity = 0.6;
                pViewModel.IsRunUserEdit = true;
            }
        }
        /// <summary>
        /// Follows the same sequence as the stop/run button, for the speed setting.
        /// </summary>
        private void Port_SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429ViewModel pViewModel = (A429ViewModel)DataContext;
                pViewModel.IsHs = !pViewModel.IsHs;
                pViewModel.SpeedOpacity = 0.6;
                pViewModel.IsHsUserEdit = true;
            }
        }
        private void Port_SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var logRecords = HardwareInterface.GetLogRecords(Port);
                S2309_Interface.SaveRecords(logRecords, HardwareInterface.GetHardwareDescription());
            }
        }
        /// <summary>
        /// Clearing removes the rows of words that were removed; words still receiving records are
        /// re-added by the next Update.
        /// </summary>
        private void Port_RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429ViewModel pViewModel = (A429ViewModel)DataContext;
                pViewModel.ClearActiveWords();
            }
        }
        /// <summary>
        /// Marks the row as being edited, so Update leaves its memory alone until
        /// Port_CellEditEnding clears the flag.
        /// </summary>
        private void Port_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429Word wd = (A429Word)e.Row.DataContext;
                wd.IsUserEditting = true;
            }
        }
        private void Port_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if ((DataContext.GetType() == typeof(A429ViewModel)) && (e.Row.DataContext.GetType() == typeof(A429Word)))
            {
                A429Word wd = (A429Word)e.Row.DataContext;
                // The header text selects the field handled by UserUpdateValue. The cast below
                // throws if the editing element is not a TextBox.
                string column = e.Column.Header.ToString();
                string value = ((TextBox)e.EditingElement).Text;
                A429ViewModel pViewModel = (A429ViewModel)DataContext;
                // An edit cancelled with Escape is not applied.
                if (e.EditAction == DataGridEditAction.Commit) UserUpdateValue(pViewModel, wd, column, value);
                wd.IsUserEditting = false;
            }
        }
        private void IcdButton_Click(object sender, RoutedEventArgs e)
        {
            // Ctrl is read before the file dialog opens, so the key state at the moment of the
            // click decides whether a header is written. An empty path leaves the port unchanged.
            bool bCtrl = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl);
            string path = Utilities.ChooseIcdFileDialog();
            if ((path != "") && (DataContext.GetType() == typeof(A429ViewModel)))
            {
                A429ViewModel viewmodel = (A429ViewModel)DataContext;
                // Loading the ICD reconfigures all slots, so the rows are cleared afterwards to
                // drop words shown under the old definition.
                viewmodel.IcdPath = path;
                viewmodel.ClearActiveWords();
                if (bCtrl) CreateHeader(viewmodel.XmlDefinition);
            }
        }
        /// <summary>
        /// For each a429Word, emits a C typedef union that holds a BITS bit-field struct and a
        /// uint32_t WORD. The text is written to a file named after the bus in the temp folder and
        /// then passed to Process.Start. An exception, such as one from a missing attribute or a
        /// bad number, shows an error message instead.
        /// </summary>
        public void CreateHeader(XElement a429Bus)
        {
            try
            {
                string output = "// a429Bus - " + a429Bus.Attribute("name").Value + "\n\n";
                foreach (XElement a429Word in a429Bus.Elements("a429Word"))
                {
                    output += "// a429Word - " + a429Word.Attribute("name").Value + "\n";
                    output += "typedef union\n{\n\tstruct\n\t{\n\t\tuint32_t Label\t\t\t\t:8;\t\t// " + a429Word.Attribute("label").Value + "\n";

                    // bit counts 1-based ARINC bit positions: the 8-bit label fills bits 1-8, so
                    // the next free bit is 9, and the Parity field added at the end is bit 32.
                    int bit = 9;
                    int padIndex = 1;
                    foreach (XElement parameter in a429Word.Elements("parameter"))
                    {
                        if(parameter.Elements("field").Count() == 0)
                        {
                            int pParam = System.Convert.ToInt32(parameter.Attribute("bit").Value);
                            // A gap before a parameter's start bit becomes a Pad_n field. Example:
                            // with bit at 9 and a parameter at bit 11 with length 8, Pad_1 gets
                            // width 2, the parameter gets 8, and bit becomes 19.
                            if (pParam > bit)
                            {
                                output += "\t\tuint32_t Pad_" + padIndex.ToString() + "\t\t\t\t:" + (pParam - bit).ToString() + ";\n";
                                bit = pParam;
                                padIndex++;
                            }
                            int len = System.Convert.ToInt32(parameter.Attribute("length").Value);
                            bit += len;
                            output += "\t\tuint32_t " + parameter.Attribute("name").Value.Replace(" ", "_");
                            // The tab count aligns the colons; names of 23 or more characters get
                            // no tabs.
                            var tabs = 6 - ((parameter.Attribute("name").Value.Length + 1) / 4);
                            for (int tabi = 0; tabi < tabs; tabi++) output += "\t";
                            output += ":" + len.ToString() + ";";
                            // The trailing C comment is opened only when at least one of these
                            // attributes or an enum child exists.
                            if ((parameter.Attribute("signed") != null) ||
                                (parameter.Attribute("resolution") != null) ||
                                (parameter.Attribute("encoding") != null) ||
                                (parameter.Attribute("units") != null) ||
                                (parameter.Elements("enum").Count() > 0))
                            {
                                output += "\t\t// ";
                            }
                            if ((parameter.Attribute("signed") != null) && (parameter.Attribute("signed").Value == "True")) output += "signed ";
                            if (parameter.Attribute("resolution") != null) output += parameter.Attribute("resolution").Value + " ";
                            if (parameter.Attribute("encoding") != null) output += parameter.Attribute("encoding").Value + " ";
                            if (parameter.Attribute("units") != null) output += parameter.Attribute("units").Value + " ";
                            if (parameter.Elements("enum").Count() > 0)
                            {
                                output += "{";
                                foreach (XElement enumeration in parameter.Elements("enum"))
                                {
                                    output += " " + enumeration.Attribute("value").Value + " = " + enumeration.Attribute("desc").Value + ",";
                                }
                                // Drops the comma after the last enumeration before the brace is
                                // closed.
                                output = output.Substring(0, output.Length - 1);
                                output += " }";
                            }
                            output += "\n";
                        }
                        else
                        {
                            // A multi-field parameter emits one bit-field per field, named with
                            // suffixes _A, _B and so on in field order, each padded the same way.
                            int count = 0;
                            foreach (XElement field in parameter.Elements("field"))
                            {
                                int pParam = System.Convert.ToInt32(field.Attribute("bit").Value);
                                if (pParam > bit)
                                {
                                    output += "\t\tuint32_t Pad_" + padIndex.ToString() + "\t\t\t\t:" + (pParam - bit).ToString() + ";\n";
                                    bit = pParam;
                                    padIndex++;
                                }
                                int len = System.Convert.ToInt32(field.Attribute("length").Value);
                                bit += len;
                                string name = parameter.Attribute("name").Value.Replace(" ", "_") + "_" + (((char)('A' + count)).ToString());
                                count++;
                                output += "\t\tuint32_t " + name;
                                var tabs = 6 - ((name.Length + 1) / 4);
                                for (int tabi = 0; tabi < tabs; tabi++) output += "\t";
                                output += ":" + field.Attribute("length").Value + ";\t\t// ";
                                if (field.Attribute("resolution") != null) output += field.Attribute("resolution").Value + " ";
                                output += "\n";
                            }
                        }
                    }
                    // Pads the data up to bit 32 before the 1-bit Parity field. Continuing the
                    // example, bit 19 gives a pad of 13, so 8+2+8+13+1 = 32 bits. If the
                    // parameters reach bit 32 or beyond, no pad is written.
                    if(32 > bit)
                    {
                        output += "\t\tuint32_t Pad_" + padIndex.ToString() + "\t\t\t\t:" + (32 - bit).ToString() + ";\n";
                        padIndex++;
                    }
                    output += "\t\tuint32_t Parity\t\t\t\t:1;\n";
                    output += "\t}\n\tBITS;\n\tuint32_t WORD;\n}  " + a429Word.Attribute("name").Value.Replace(" ", "_") + ";\n\n";
                }
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), a429Bus.Attribute("name").Value + ".txt");
                File.WriteAllText(path, output);
                System.Diagnostics.Process.Start(path);
            }
            catch (Exception e) {
                MessageBox.Show("error converting to c-header:\n" + e.Message);
            }
        }
        /// <summary>
        /// Opens NewLabelDialog modally with the main window dimmed to 0.7. Unless the dialog's
        /// Rate is -1, it queues an add request that uses the dialog's Label as the whole word,
        /// with odd parity and a shared SDI.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429ViewModel pViewModel = (A429ViewModel)DataContext;

                NewLabelDialog dlg = new NewLabelDialog();
                App.Current.MainWindow.Opacity = 0.7;
                dlg.ShowDialog();
                App.Current.MainWindow.Opacity = 1;

                if (dlg.Rate != -1)
                {
                    Interface_A429Word word = new Interface_A429Word()
                    {
                        Word = dlg.Label,
                        Rate = dlg.Rate,
                        Parity = A429Parity.Odd,
                        IsUniqueSdi = false
                    };

                    pViewModel.A429WordsToAdd.Add(word);
                }

                // The reminder appears once per control, and only while the port is not running.
                if (!pViewModel.IsRun && !addButtonReminder)
                {
                    MessageBox.Show("don't forget to start this port after words are added");
                    addButtonReminder = true;
                }
            }            
        }

        /// <summary>
        /// With only Shift held, queues a remove request for every displayed row; otherwise it
        /// queues one only for the selected row. The rows stay in ActiveWords, which is why the
        /// one-time refresh reminder is shown.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                A429ViewModel pViewModel = (A429ViewModel)DataContext;

                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    foreach (A429Word wd in pViewModel.ActiveWords)
                    {
                        Interface_A429Word word = new Interface_A429Word()
                        {
                            Word = wd.Word,
                            Rate = 0,
                            Parity = wd.Parity,
                            IsUniqueSdi = wd.IsUniqueSDI
                        };
                        pViewModel.A429WordsToRemove.Add(word);
                    }
                }
                else if (A429DataGrid.SelectedItem != null)
                {
                    A429Word wd = (A429Word)A429DataGrid.SelectedItem;

                    Interface_A429Word word = new Interface_A429Word()
                    {
                        Word = wd.Word,
                        Rate = 0,
                        Parity = wd.Parity,
                        IsUniqueSdi = wd.IsUniqueSDI
                    };

                    pViewModel.A429WordsToRemove.Add(word);
                }
                if (!removeButtonReminder)
                {
                    MessageBox.Show("perform a refresh to clear the words still displayed");
                    removeButtonReminder = true;
                }
            }
        }

        /// <summary>
        /// Dims the remove button when no row is selected.
        /// </summary>
        private void A429DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(A429DataGrid.SelectedIndex >= 0)
            {
                RemoveButton.Opacity = 1;
            }
            else
            {
                RemoveButton.Opacity = 0.6;
            }
        }

        /// <summary>
        /// Parses the edited text for the column named by the header and turns it into queued
        /// requests and, for the Hex and binary columns, a direct memory write. Every path ends by
        /// raising all of the word's display properties, so the row redraws even after an error
        /// message.
        /// </summary>
        public void UserUpdateValue(A429ViewModel port, A429Word word, string column, string value)
        {
            if (column.ToLower() == "Label".ToLower())
            {
                try
                {
                    // Strips spaces and a "0o" prefix, left-pads to 4 digits and keeps the first
                    // 4. Example: "203" becomes "0203", which is 131 or 0x83, merged into the low
                    // 8 bits of the current word. Text that is not octal throws into the message
                    // below.
                    string label_str = value.Replace(" ", "").Replace("0o", "").PadLeft(4, '0').Substring(0, 4);
                    uint update_word = Convert.ToUInt32(label_str, 8);
                    update_word = (word.Word & 0xffffff00) | (update_word & 0xff);
                    Change_A429Label(port, word, update_word);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a valid octal label");
                }
            }
            else if (column.ToLower() == "Hex".ToLower())
            {
                try
                {
                    string hex_str = value.Replace(" ", "").Replace("0x", "").PadLeft(8, '0').Substring(0, 8);
                    UInt32 update_word = Convert.ToUInt32(hex_str, 16);
                    // A changed label or SDI goes through Change_A429Label; otherwise the new
                    // value is queued as an update with the word's rate and parity. Memory is
                    // written in both cases. Example: "283" pads to "00000283".
                    if (!Change_A429Label(port, word, update_word))
                    {
                        Interface_A429Word updated_word = new Interface_A429Word()
                        {
                            Word = update_word,
                            Rate = word.Rate,
                            Parity = word.Parity,
                            IsUniqueSdi = false
                        };
                        port.A429WordsToUpdate.Add(updated_word);
                    }
                    word.Memory.SetMemoryLocation(this, update_word, DateTimeOffset.UtcNow);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a hex number");
                }
            }
            else if (column == "System.Windows.Controls.StackPanel")
            {
                try
                {
                    // Works like the hex path but with 32 binary digits; "11", for example,
                    // becomes 0x00000003. Memory is written with "user" as the setter.
                    string bin_str = value.Replace(" ", "").Replace("0b", "").PadLeft(32, '0').Substring(0, 32);
                    UInt32 update_word = Convert.ToUInt32(bin_str, 2);
                    if (!Change_A429Label(port, word, update_word))
                    {
                        Interface_A429Word updated_word = new Interface_A429Word()
                        {
                            Word = update_word,
                            Rate = word.Rate,
                            Parity = word.Parity,
                            IsUniqueSdi = false
                        };
                        port.A429WordsToUpdate.Add(updated_word);
                    }
                    word.Memory.SetMemoryLocation("user", update_word, DateTimeOffset.UtcNow);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a binary number");
                }
            }
            else if (column.ToLower() == "Units".ToLower())
            {
                // Parses the EngineeringUnits text line by line and uses only lines with exactly
                // one colon. The last word before the colon is taken as the parameter name and the
                // first word after it as the new value. Example: "   18-11 ALT: 1200 ft" sets ALT
                // to "1200", while the header line has no colon and is skipped.
                foreach (string subset in value.Split('\n').ToList())
                {
                    string[] units = subset.Split(':');
                    if (units.Count() == 2)
                    {
                        string[] param_name = units[0].Trim().Split(' ');
                        string[] param_unit = units[1].Trim().Split(' ');
                        string parameter = param_name[param_name.Count() - 1].Trim();
                        string unit = param_unit[0].Trim();
                        if (word.Memory.Parameters.Any(pred => pred.Name == parameter))
                        {
                            MemoryParameter mem = word.Memory.Parameters.First(pred => pred.Name == parameter);
                            try
                            {
                                mem.SetMemoryParameterValueString(this, unit, DateTimeOffset.UtcNow);
                            }
                            catch
                            {
                                MessageBox.Show("error: cannot set '" + parameter + "' to '" + unit + "'");
                            }
                        }                        
                    }
                }
                {
                    // The update request is queued after the loop whether or not any parameter was
                    // set, using the memory as it now stands.
                    Interface_A429Word updated_word = new Interface_A429Word()
                    {
                        Word = (uint)(word.Memory.Memory & 0xffffffff),
                        Rate = word.Rate,
                        Parity = word.Parity,
                        IsUniqueSdi = false
                    };
                    port.A429WordsToUpdate.Add(updated_word);
                }
            }
            else if (column.ToLower() == "Rate".ToLower())
            {
                try
                {
                    // Values above 128 only trigger a warning, and the change still goes ahead.
                    // Negative or non-integer text throws into the catch before any request is
                    // queued.
                    ushort new_rate = Convert.ToUInt16(value);
                    if (new_rate > 128)
                    {
                        MessageBox.Show("set a rate lower than 128 Hz pls :(");
                    }
                    // A rate change is a remove request at the old rate followed by an add request
                    // at the new one, for example "20".
                    Interface_A429Word remove_word = new Interface_A429Word()
                    {
                        Word = word.Word,
                        Rate = word.Rate,
                        Parity = word.Parity,
                        IsUniqueSdi = word.IsUniqueSDI
                    };
                    port.A429WordsToRemove.Add(remove_word);

                    Interface_A429Word add_word = new Interface_A429Word()
                    {
                        Word = word.Word,
                        Rate = Convert.ToDouble(value.Trim()),
                        Parity = word.Parity,
                        IsUniqueSdi = word.IsUniqueSDI
                    };
                    port.A429WordsToAdd.Add(add_word);
                }
                catch
                {
                    MessageBox.Show("error: cannot set the rate for this to '" + value + "'");
                }
            }
            word.NotifyPropertyChange("Rate");
            word.NotifyPropertyChange("Word");
            word.NotifyPropertyChange("Label");
            word.NotifyPropertyChange("Hex");
            word.NotifyPropertyChange("Binary");
            word.NotifyPropertyChange("EngineeringUnits");
        }

        /// <summary>
        /// For a shared-SDI word only the label (low 8 bits) identifies it; for a unique-SDI word
        /// the label and SDI (low 10 bits) do. On a change the user decides whether to also remove
        /// the old word, the new word is queued for adding either way, and true is returned.
        /// Example: unique word 0x283 edited to 0x183 differs in SDI and returns true.
        /// </summary>
        bool Change_A429Label(A429ViewModel port, A429Word word, uint update_word)
        {
            if( ((word.Word & 0xff) != (update_word & 0xff) && (word.IsUniqueSDI == false)) || 
                ((word.Word & 0x3ff) != (update_word & 0x3ff) && (word.IsUniqueSDI)))
            {
                if (MessageBox.Show("you changed the word or unique sdi component of this word,\n remove the orginal word?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Interface_A429Word remove_word = new Interface_A429Word()
                    {
                        Word = word.Word,
                        Rate = word.Rate,
                        Parity = word.Parity,
                        IsUniqueSdi = word.IsUniqueSDI
                    };
                    port.A429WordsToRemove.Add(remove_word);
                }

                Interface_A429Word add_word = new Interface_A429Word()
                {
                    Word = update_word,
                    Rate = word.Rate,
                    Parity = word.Parity,
                    IsUniqueSdi = word.IsUniqueSDI
                };
                port.A429WordsToAdd.Add(add_word);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues an add request for the same word at rate 0 with the unique-SDI flag inverted; the
        /// word's own IsUniqueSDI is left as it is.
        /// </summary>
        private void UniqueSdiMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender.GetType() == typeof(MenuItem))
                {
                    MenuItem menuItem = (MenuItem)sender;
                    if (menuItem.DataContext.GetType() == typeof(A429Word))
                    {
                        A429Word wd = (A429Word)menuItem.DataContext;
                        wd.ToggleIsUniqueSDI = true;

                        Interface_A429Word word = new Interface_A429Word()
                        {
                            Word = wd.Word,
                            Rate = 0,
                            Parity = wd.Parity,
                            IsUniqueSdi = !wd.IsUniqueSDI
                        };
                        wd.ViewModel.A429WordsToAdd.Add(word);
                    }
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("error toggling unique sdi property\n" + ex.Message);
            }
        }

        /// <summary>
        /// Queues a remove request for the row's word at rate 0; the row stays displayed until a
        /// refresh.
        /// </summary>
        private void RemoveWordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender.GetType() == typeof(MenuItem))
                {
                    MenuItem menuItem = (MenuItem)sender;
                    if (menuItem.DataContext.GetType() == typeof(A429Word))
                    {
                        A429Word wd = (A429Word)menuItem.DataContext;
                        wd.ToggleIsUniqueSDI = true;

                        Interface_A429Word word = new Interface_A429Word()
                        {
                            Word = wd.Word,
                            Rate = 0,
                            Parity = wd.Parity,
                            IsUniqueSdi = wd.IsUniqueSDI
                        };
                        wd.ViewModel.A429WordsToRemove.Add(word);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("error toggling unique sdi property\n" + ex.Message);
            }
        }
    }
}
