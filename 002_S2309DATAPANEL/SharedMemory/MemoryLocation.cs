using System;
using System.Collections.Generic;

namespace SharedMemory
{
    /// <summary>
    /// One word of up to 64 bits, the last object that wrote it, and the parameters that decode
    /// it. Bit 1 of a parameter is the least significant bit of Memory.
    /// </summary>
    public class MemoryLocation
    {
        internal MemoryLocation()
        {
            Parameters = new List<MemoryParameter>();
        }

        public ulong Memory { get; private set; }

        /// <summary>
        /// The object that last wrote Memory, null until the first write.
        /// </summary>
        public object Setter { get; private set; }

        public List<MemoryParameter> Parameters { get; }

        /// <summary>
        /// Size of the payload in bytes, used by GetMemoryPayload.
        /// </summary>
        public uint Length { get; set; }

        /// <summary>
        /// Replaces the whole of Memory and records the setter. The time is not stored.
        /// </summary>
        public void SetMemoryLocation(object setter, ulong memory, DateTimeOffset time)
        {
            Memory = memory;
            Setter = setter;
        }

        /// <summary>
        /// Returns a new location holding memory, with the same Length and the same parameter
        /// definitions bound to the copy, so they decode the copy's memory. The copy is not
        /// registered in any map.
        /// </summary>
        public MemoryLocation Clone(object setter, ulong memory)
        {
            MemoryLocation clone = new MemoryLocation();
            clone.Memory = memory;
            clone.Setter = setter;
            clone.Length = Length;
            foreach (MemoryParameter parameter in Parameters)
            {
                clone.Parameters.Add(parameter.BindTo(clone));
            }
            return clone;
        }

        /// <summary>
        /// Returns Length bytes of Memory, least significant byte first. Bytes past the eighth
        /// are 0. Example: Memory 0x0201 with Length 3 gives { 0x01, 0x02, 0x00 }.
        /// </summary>
        public byte[] GetMemoryPayload()
        {
            byte[] payload = new byte[Length];
            for (int i = 0; i < payload.Length && i < 8; i++)
            {
                payload[i] = (byte)(Memory >> (8 * i));
            }
            return payload;
        }

        /// <summary>
        /// The reverse of GetMemoryPayload: payload[0] becomes the least significant byte. Only
        /// the first 8 bytes are taken, and Memory is replaced through SetMemoryLocation.
        /// </summary>
        public void SetMemoryPayload(object setter, byte[] payload, DateTimeOffset time)
        {
            ulong memory = 0;
            for (int i = 0; i < payload.Length && i < 8; i++)
            {
                memory |= (ulong)payload[i] << (8 * i);
            }
            SetMemoryLocation(setter, memory, time);
        }
    }
}
