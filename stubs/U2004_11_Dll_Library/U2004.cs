// Stand-in for the U2004 board's driver library (not available here): keeps port state and echoes the words of a running port; no device is touched. The schedules are locked: the data worker and the script link both call it.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace U2004_11_Dll_Library
{
    public class U2004
    {
        public enum A429Port : byte
        {
            A429_RX_0 = 0x10, A429_RX_1, A429_RX_2, A429_RX_3, A429_RX_4, A429_RX_5, A429_RX_6, A429_RX_7,
            A429_TX_0, A429_TX_1, A429_TX_2, A429_TX_3,
            Port3 = A429_TX_3
        }

        public enum A429Parity : byte { Even = 0, Odd = 1, None = 2 }

        public enum Opcode : byte { STATUS = 0x10, PORT_CONTROL = 0x11, ASYNC_RECORDS = 0x12, TX_WORDS = 0x13, DISCRETES = 0x14 }

        public class A429Record
        {
            public uint Word, Ticks;
            public DateTimeOffset Time;
            public A429Port Port;
        }

        public class PortStatus
        {
            public A429Port Port;
            public bool IsBufferFull, IsHighSpeed, IsRunning;
            public bool[] IsUniqueSdi = new bool[256];
        }

        public class StandInPort
        {
            public bool IsOpen;

            public void Close() => IsOpen = false;
        }

        private class Scheduled
        {
            public uint Word;
            public long PeriodUs, OffsetUs, DueUs;
        }

        private const int FrameLength = 75;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private DateTimeOffset connectedAt = DateTimeOffset.UtcNow;
        private readonly Dictionary<uint, Scheduled>[] schedules = new Dictionary<uint, Scheduled>[12];
        private readonly List<uint>[] pending = new List<uint>[12];
        private bool isAsync;

        public U2004()
        {
            Status = new List<PortStatus>();
            for (int i = 0; i < 12; i++)
            {
                Status.Add(new PortStatus { Port = (A429Port)(0x10 + i), IsHighSpeed = true });
                schedules[i] = new Dictionary<uint, Scheduled>();
                pending[i] = new List<uint>();
            }
        }

        public List<PortStatus> Status { get; }
        public StandInPort CommPort { get; private set; }

        /// <summary>Firmware date in Unix seconds: 2025-09-01 UTC.</summary>
        public uint FirmwareVersion => 0x68B4E200;

        public uint FramesAsyncCount { get; private set; }
        public uint FramesReceivedCount { get; private set; }
        public uint FramesTransmittedCount { get; private set; }
        public uint FramesChecksumError { get; }
        public uint FramesMisalignedError { get; }
        public uint FramesTimedOut { get; }
        public uint DiscreteInputs { get; }
        public uint DiscreteOutputs { get; }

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
                Restart(i);
            }
            return true;
        }

        public void AsyncMode(bool on) => isAsync = on;

        /// <summary>What the running ports sent since the last call (at most 1 s of each scheduled word), in time order.</summary>
        public List<A429Record> AsyncCommunicate()
        {
            List<A429Record> records = new List<A429Record>();
            long now = clock.Elapsed.Ticks / 10;
            for (int i = 0; isAsync && i < 12; i++)
            {
                lock (schedules)
                {
                    foreach (Scheduled s in schedules[i].Values)
                    {
                        for (s.DueUs = Math.Max(s.DueUs, now - 1000000); Status[i].IsRunning && s.DueUs <= now; s.DueUs += s.PeriodUs)
                        {
                            records.Add(NewRecord(i, s.Word, s.DueUs));
                        }
                    }
                    foreach (uint word in pending[i])
                    {
                        records.Add(NewRecord(i, word, now));
                    }
                    pending[i].Clear();
                }
            }
            records.Sort((a, b) => a.Time.CompareTo(b.Time));
            FramesAsyncCount += (uint)((records.Count + 7) / 8);
            return records;
        }

        public void PortStart(A429Port port)
        {
            Status[Index(port)].IsRunning = true;
            Restart(Index(port));
        }

        public void PortStop(A429Port port) => Status[Index(port)].IsRunning = false;

        public void PortHs(A429Port port) => Status[Index(port)].IsHighSpeed = true;

        public void PortLs(A429Port port) => Status[Index(port)].IsHighSpeed = false;

        /// <summary>Only checks the port: with no bus, parity changes nothing.</summary>
        public void PutParity(A429Port port, uint label, A429Parity parity) => Index(port);

        public void PutIsUniqueSdi(A429Port port, uint word, bool isUnique) => Status[Index(port)].IsUniqueSdi[word & 0xff] = isUnique;

        /// <summary>Repeats the word rate times a second from offset ms on, in place of its label's (label+SDI's) entry; rate 0 removes it.</summary>
        public void ScheduleTxWords(A429Port port, uint word, int offset, ushort rate, bool flag)
        {
            int i = Index(port);
            lock (schedules)
            {
                schedules[i].Remove(Key(i, word));
                if (rate > 0)
                {
                    long offsetUs = Math.Max(offset, 0) * 1000L;
                    schedules[i][Key(i, word)] = new Scheduled { Word = word, PeriodUs = 1000000 / rate, OffsetUs = offsetUs, DueUs = clock.Elapsed.Ticks / 10 + offsetUs };
                }
            }
        }

        public void UnScheduleTxWord(A429Port port, uint word)
        {
            lock (schedules)
            {
                schedules[Index(port)].Remove(Key(Index(port), word));
            }
        }

        public void UpdateTxWord(A429Port port, uint word)
        {
            Scheduled s;
            lock (schedules)
            {
                if (schedules[Index(port)].TryGetValue(Key(Index(port), word), out s))
                {
                    s.Word = word;
                }
            }
        }

        public void TxWordUnBlocked(A429Port port, List<uint> words)
        {
            lock (schedules)
            {
                if (isAsync && Status[Index(port)].IsRunning)
                {
                    pending[Index(port)].AddRange(words);
                }
            }
        }

        public byte[] CommFrame(byte channel, byte verb)
        {
            byte[] frame = new byte[FrameLength];
            frame[0] = frame[1] = frame[FrameLength - 2] = frame[FrameLength - 1] = 0xA5;
            frame[2] = channel;
            frame[3] = verb;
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
            byte[] reply = CommFrame(frame[2], frame[3]);
            reply[4] = frame[4];
            reply[5] = Checksum(reply);
            FramesTransmittedCount++;
            FramesReceivedCount++;
            return reply;
        }

        private static int Index(A429Port port)
        {
            if (port < A429Port.A429_RX_0 || port > A429Port.A429_TX_3)
            {
                throw new ArgumentOutOfRangeException("port");
            }
            return port - A429Port.A429_RX_0;
        }

        private uint Key(int i, uint word) => Status[i].IsUniqueSdi[word & 0xff] ? word & 0x3ff : word & 0xff;

        private void Restart(int i)
        {
            lock (schedules)
            {
                foreach (Scheduled s in schedules[i].Values)
                {
                    s.DueUs = clock.Elapsed.Ticks / 10 + s.OffsetUs;
                }
            }
        }

        private A429Record NewRecord(int i, uint word, long us) => new A429Record { Word = word, Ticks = (uint)us, Time = connectedAt.AddTicks(us * 10), Port = (A429Port)(0x10 + i) };
    }
}
