// Stand-in for the U1713-11 stimulation board's driver library (not available here): keeps port, UART and signal state and echoes what a running port sends; no device is touched. Its state is locked: the data worker and the script link both call it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;

namespace U1713_11_Dll_Library
{
    public class U1713_11
    {
        public enum Port
        {
            RX_0 = 16, RX_1, RX_2, RX_3, TX_0, TX_1,
            BASE_RX_0, BASE_RX_1, BASE_RX_2, BASE_RX_3, BASE_RX_4, BASE_RX_5,
            RS232_0, RS232_1, RS422_0, RS422_1,
            SIGNAL_IN_X_0, SIGNAL_IN_X_1, SIGNAL_IN_X_2, SIGNAL_IN_X_3, SIGNAL_IN_X_4, SIGNAL_IN_X_5,
            SIGNAL_IN_X_6, SIGNAL_IN_X_7, SIGNAL_IN_X_8, SIGNAL_IN_X_9, SIGNAL_IN_X_10, SIGNAL_IN_X_11,
            SIGNAL_IN_X_12, SIGNAL_IN_X_13, SIGNAL_IN_X_14, SIGNAL_IN_X_15, SIGNAL_IN_X_16, SIGNAL_IN_X_17,
            SIGNAL_IN_X_18, SIGNAL_IN_X_19, SIGNAL_IN_X_20, SIGNAL_IN_X_21, SIGNAL_IN_X_22, SIGNAL_IN_X_23,
            DISC_OUT_X_0, DISC_OUT_X_1, DISC_OUT_X_2, DISC_OUT_X_3, DISC_OUT_X_4, DISC_OUT_X_5, DISC_OUT_X_6, DISC_OUT_X_7,
            DISC_OUT_X_8, DISC_OUT_X_9, DISC_OUT_X_10, DISC_OUT_X_11, DISC_OUT_X_12, DISC_OUT_X_13, DISC_OUT_X_14, DISC_OUT_X_15,
            DISC_OUT_X_16, DISC_OUT_X_17, DISC_OUT_X_18, DISC_OUT_X_19, DISC_OUT_X_20, DISC_OUT_X_21, DISC_OUT_X_22, DISC_OUT_X_23,
            DISC_OUT_X_24, DISC_OUT_X_25, DISC_OUT_X_26, DISC_OUT_X_27, DISC_OUT_X_28, DISC_OUT_X_29, DISC_OUT_X_30, DISC_OUT_X_31,
            V_DISC_OUT_X_0, V_DISC_OUT_X_1,
            PASS_THRU_X_0, PASS_THRU_X_1, PASS_THRU_X_2, PASS_THRU_X_3, PASS_THRU_X_4, PASS_THRU_X_5, PASS_THRU_X_6, PASS_THRU_X_7,
            ANALOG_IN_X_0, ANALOG_IN_X_1, ANALOG_IN_X_2, ANALOG_IN_X_3
        }

        public enum Opcode : byte { STATUS = 0x10, POWER = 0x11, A429_INTERFACE = 0x12, UART_INTERFACE = 0x13, SIGNAL_INTERFACE = 0x14 }

        public enum A429_Interface : byte { PORT_CONTROL = 0x01, SCHEDULE = 0x02, ASYNCH_BLOCK_REC = 0x03 }

        public class A429
        {
            public class Record
            {
                public uint Word, Ticks;
                public DateTimeOffset Time;
                public Port PortId;
            }

            public class PortStatus
            {
                public Port Port;
                public bool IsBufferFull, IsHighSpeed, IsRunning;
                public bool[] IsUniqueSdi = new bool[256];
            }
        }

        public class UART_STIM
        {
            public bool IsRun;

            public enum Mode { GENERAL, LOOPBACK, FIXED_FRAME }

            public class Buffer
            {
                public bool IsRx;
                public byte[] Payload;
                public DateTimeOffset Time;
            }
        }

        public class StandInPort
        {
            public bool IsOpen;

            public void Close() => IsOpen = false;
        }

        private class Repeat
        {
            public uint Word;
            public byte[] Payload;
            public long PeriodUs, OffsetUs, DueUs;
        }

        private const int FrameLength = 75;
        /// <summary>The period of a single shot: it is not due again until the next start.</summary>
        private const long Once = long.MaxValue / 4;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private DateTimeOffset connectedAt = DateTimeOffset.UtcNow;
        private readonly Dictionary<uint, Repeat>[] schedules = new Dictionary<uint, Repeat>[12];
        private readonly Repeat[] uartTx = new Repeat[4];
        private readonly Dictionary<Port, double> signals = new Dictionary<Port, double>();
        private bool isAsync;

        public U1713_11()
        {
            A429_PortStatuses = new List<A429.PortStatus>();
            for (int i = 0; i < 12; i++)
            {
                A429_PortStatuses.Add(new A429.PortStatus { Port = Port.RX_0 + i, IsHighSpeed = true });
                schedules[i] = new Dictionary<uint, Repeat>();
            }
            UART_STIM_Ports = new UART_STIM[] { new UART_STIM(), new UART_STIM(), new UART_STIM(), new UART_STIM() };
        }

        public List<A429.PortStatus> A429_PortStatuses { get; }
        public UART_STIM[] UART_STIM_Ports { get; }
        public StandInPort CommPort { get; private set; }
        public bool IsPowerU1713On { get; private set; }

        public uint FramesAsyncCount { get; private set; }
        public uint FramesReceivedCount { get; private set; }
        public uint FramesTransmittedCount { get; private set; }
        public uint FramesChecksumError { get; }
        public uint FramesMisalignedError { get; }
        public uint FramesTimedOut { get; }

        public bool UsbConnect(string comPort)
        {
            if (string.IsNullOrEmpty(comPort))
            {
                return false;
            }
            CommPort = new StandInPort { IsOpen = true };
            connectedAt = DateTimeOffset.UtcNow;
            clock.Restart();
            for (int i = 0; i < 12; i++)
            {
                Restart(schedules[i].Values);
            }
            Restart(uartTx);
            return true;
        }

        public void AsyncMode(bool on) => isAsync = on;

        public void PowerU1713On(bool on) => IsPowerU1713On = on;

        /// <summary>What the running ports sent since the last call (at most 1 s of each word), in time order.</summary>
        public List<A429.Record> A429_AsyncCommunicate()
        {
            List<A429.Record> records = new List<A429.Record>();
            lock (schedules)
            {
                for (int i = 0; isAsync && i < 12; i++)
                {
                    foreach (Repeat r in schedules[i].Values)
                    {
                        foreach (long us in TakeDue(r, A429_PortStatuses[i].IsRunning))
                        {
                            records.Add(new A429.Record { Word = r.Word, Ticks = (uint)us, Time = connectedAt.AddTicks(us * 10), PortId = Port.RX_0 + i });
                        }
                    }
                }
            }
            records.Sort((a, b) => a.Time.CompareTo(b.Time));
            FramesAsyncCount += (uint)((records.Count + 7) / 8);
            return records;
        }

        public void A429_PortStart(Port port)
        {
            A429_PortStatuses[A429Index(port)].IsRunning = true;
            Restart(schedules[A429Index(port)].Values);
        }

        public void A429_PortStop(Port port) => A429_PortStatuses[A429Index(port)].IsRunning = false;

        public void A429_PortHs(Port port) => A429_PortStatuses[A429Index(port)].IsHighSpeed = true;

        public void A429_PortLs(Port port) => A429_PortStatuses[A429Index(port)].IsHighSpeed = false;

        public void A429_PutIsUniqueSdi(Port port, uint word, bool isUnique) => A429_PortStatuses[A429Index(port)].IsUniqueSdi[word & 0xff] = isUnique;

        /// <summary>Repeats the word rate times a second from offset ms on, in place of its label's (label+SDI's) entry; rate 0 removes it.</summary>
        public void A429_ScheduleTxWords(Port port, uint word, int offset, ushort rate, bool flag)
        {
            int i = A429Index(port);
            lock (schedules)
            {
                schedules[i].Remove(Key(i, word));
                if (rate > 0)
                {
                    long offsetUs = Math.Max(offset, 0) * 1000L;
                    schedules[i][Key(i, word)] = new Repeat { Word = word, PeriodUs = 1000000 / rate, OffsetUs = offsetUs, DueUs = NowUs() + offsetUs };
                }
            }
        }

        public void A429_UnScheduleTxWord(Port port, uint word)
        {
            lock (schedules)
            {
                schedules[A429Index(port)].Remove(Key(A429Index(port), word));
            }
        }

        public void A429_UpdateTxWord(Port port, uint word)
        {
            Repeat r;
            lock (schedules)
            {
                if (schedules[A429Index(port)].TryGetValue(Key(A429Index(port), word), out r))
                {
                    r.Word = word;
                }
            }
        }

        /// <summary>Only checks the port: there is no line to set.</summary>
        public void UART_STIM_Configure(Port port, UART_STIM.Mode mode, int baud, int dataWidth, Parity parity, StopBits stopBits, int idleGap, int rxLength) => UartIndex(port);

        /// <summary>A single shot goes out at the next poll of the running port and after each start; else rate times a second.</summary>
        public void UART_STIM_Update(Port port, byte[] payload, bool isSingleShot, double rate)
        {
            Repeat tx = null;
            if (payload != null && (isSingleShot || rate > 0))
            {
                tx = new Repeat { Payload = (byte[])payload.Clone(), PeriodUs = isSingleShot ? Once : Math.Max((long)(1000000 / rate), 1), DueUs = NowUs() };
            }
            uartTx[UartIndex(port)] = tx;
        }

        public void UART_STIM_Start(Port port)
        {
            UART_STIM_Ports[UartIndex(port)].IsRun = true;
            Restart(new Repeat[] { uartTx[UartIndex(port)] });
        }

        public void UART_STIM_Stop(Port port) => UART_STIM_Ports[UartIndex(port)].IsRun = false;

        /// <summary>Tx: the payloads sent since the last call; rx: nothing, as no line is wired.</summary>
        public List<UART_STIM.Buffer> UART_STIM_AsyncCommunicate(Port port, bool isTx)
        {
            List<UART_STIM.Buffer> buffers = new List<UART_STIM.Buffer>();
            Repeat tx = uartTx[UartIndex(port)];
            if (isTx && tx != null)
            {
                foreach (long us in TakeDue(tx, UART_STIM_Ports[UartIndex(port)].IsRun))
                {
                    buffers.Add(new UART_STIM.Buffer { IsRx = false, Payload = (byte[])tx.Payload.Clone(), Time = connectedAt.AddTicks(us * 10) });
                }
            }
            return buffers;
        }

        public double SIGNAL_Get(Port port)
        {
            double value;
            lock (signals)
            {
                signals.TryGetValue(port, out value);
            }
            return value;
        }

        public void SIGNAL_Put(Port port, double value)
        {
            lock (signals)
            {
                signals[port] = value;
            }
        }

        public byte[] CommFrame(byte opcode, byte subOpcode)
        {
            byte[] frame = new byte[FrameLength];
            frame[0] = frame[1] = frame[FrameLength - 2] = frame[FrameLength - 1] = 0xA5;
            frame[3] = opcode;
            frame[6] = subOpcode;
            return frame;
        }

        /// <summary>8-bit sum of bytes 2..72 without byte 5, where it goes.</summary>
        public byte Checksum(byte[] frame)
        {
            int sum = 0;
            for (int i = 2; i < FrameLength - 2; i++)
            {
                sum += (i == 5) ? 0 : frame[i];
            }
            return (byte)sum;
        }

        public byte[] Communicate(byte[] frame, bool flag)
        {
            byte[] reply = CommFrame(frame[3], frame[6]);
            reply[4] = frame[4];
            reply[5] = Checksum(reply);
            FramesTransmittedCount++;
            FramesReceivedCount++;
            return reply;
        }

        private static int A429Index(Port port) => Offset(port, Port.RX_0, Port.BASE_RX_5);

        private static int UartIndex(Port port) => Offset(port, Port.RS232_0, Port.RS422_1);

        private static int Offset(Port port, Port first, Port last)
        {
            if (port < first || port > last)
            {
                throw new ArgumentOutOfRangeException("port");
            }
            return port - first;
        }

        private uint Key(int i, uint word) => A429_PortStatuses[i].IsUniqueSdi[word & 0xff] ? word & 0x3ff : word & 0xff;

        private long NowUs() => clock.Elapsed.Ticks / 10;

        private void Restart(IEnumerable<Repeat> repeats)
        {
            lock (schedules)
            {
                foreach (Repeat r in repeats)
                {
                    if (r != null)
                    {
                        r.DueUs = NowUs() + r.OffsetUs;
                    }
                }
            }
        }

        private List<long> TakeDue(Repeat r, bool isRunning)
        {
            List<long> times = new List<long>();
            long now = NowUs();
            for (r.DueUs = Math.Max(r.DueUs, now - 1000000); isRunning && r.DueUs <= now; r.DueUs += r.PeriodUs)
            {
                times.Add(r.DueUs);
            }
            return times;
        }
    }
}
