using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SharedMemory
{
    /// <summary>
    /// One ICD parameter: a value read from and written to some bits of its location's Memory.
    /// </summary>
    public class MemoryParameter
    {
        public enum DataEncoding
        {
            BNR,
            BCD
        }

        private readonly MemoryLocation location;
        private readonly XElement definition;
        private readonly bool signed;
        private readonly double? resolution;

        /// <summary>
        /// Reads the ICD parameter element. Without field children, the bit and length
        /// attributes make the one field. Numbers are read with the invariant culture.
        /// </summary>
        internal MemoryParameter(MemoryLocation location, XElement parameter)
        {
            this.location = location;
            definition = parameter;
            Name = (string)parameter.Attribute("name");
            Units = (string)parameter.Attribute("units") ?? "";
            signed = (string)parameter.Attribute("signed") == "True";
            if (parameter.Attribute("resolution") != null)
            {
                resolution = double.Parse(parameter.Attribute("resolution").Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            string encoding = (string)parameter.Attribute("encoding");
            if (encoding == "BCD")
            {
                Encoding = DataEncoding.BCD;
            }
            else if (encoding != null && encoding != "BNR")
            {
                throw new FormatException("unknown encoding '" + encoding + "'");
            }

            Fields = new List<Field>();
            List<XElement> fields = parameter.Elements("field").ToList();
            if (fields.Count == 0)
            {
                fields.Add(parameter);
            }
            foreach (XElement field in fields)
            {
                Fields.Add(new Field(ParseUInt(field.Attribute("bit").Value), ParseUInt(field.Attribute("length").Value)));
            }

            Enumerations = new List<Enumeration>();
            foreach (XElement enumeration in parameter.Elements("enum"))
            {
                long value = long.Parse(enumeration.Attribute("value").Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                Enumerations.Add(new Enumeration(value, enumeration.Attribute("desc").Value));
            }
        }

        public string Name { get; }

        /// <summary>
        /// The units attribute, or "" when it is absent.
        /// </summary>
        public string Units { get; }

        /// <summary>
        /// The bit ranges of the value. The first field holds its least significant bits.
        /// </summary>
        public List<Field> Fields { get; }

        /// <summary>
        /// BNR unless the encoding attribute says BCD.
        /// </summary>
        public DataEncoding Encoding { get; }

        public List<Enumeration> Enumerations { get; }

        /// <summary>
        /// True when there is no resolution: Value is then a long, otherwise a double.
        /// </summary>
        public bool IsInteger
        {
            get { return !resolution.HasValue; }
        }

        /// <summary>
        /// Decodes the location's current Memory. Example: a signed 19-bit BNR field holding
        /// 0x7FFFF with resolution 0.5 gives -0.5.
        /// </summary>
        public object Value
        {
            get
            {
                long value = Decode(ReadRaw());
                if (IsInteger)
                {
                    return value;
                }
                return value * resolution.Value;
            }
        }

        /// <summary>
        /// The description of the matching enumeration for an integer parameter, otherwise the
        /// value in the invariant culture, as written to CSV logs.
        /// </summary>
        public string ValueString
        {
            get
            {
                if (!IsInteger)
                {
                    return ((double)Value).ToString(CultureInfo.InvariantCulture);
                }
                long value = (long)Value;
                Enumeration enumeration = Enumerations.FirstOrDefault(e => e.Value == value);
                if (enumeration != null)
                {
                    return enumeration.Description;
                }
                return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Takes an enumeration description or an invariant number (an integer when there is no
        /// resolution, otherwise divided by the resolution and rounded), encodes it into this
        /// parameter's bits only and writes the location. Text that does not parse throws
        /// FormatException, a value that does not fit the bits throws
        /// ArgumentOutOfRangeException or OverflowException.
        /// </summary>
        public void SetMemoryParameterValueString(object setter, string value, DateTimeOffset time)
        {
            long integer;
            Enumeration enumeration = Enumerations.FirstOrDefault(e => e.Description == value);
            if (enumeration != null)
            {
                integer = enumeration.Value;
            }
            else if (IsInteger)
            {
                integer = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            else
            {
                double scaled = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture) / resolution.Value;
                integer = checked((long)Math.Round(scaled, MidpointRounding.AwayFromZero));
            }

            ulong raw = Encode(integer) & Mask(Width);
            if ((integer < 0 && !IsTwosComplement) || Decode(raw) != integer)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "does not fit " + Width + " bits");
            }

            ulong memory = location.Memory;
            int offset = 0;
            foreach (Field field in Fields)
            {
                ulong mask = Mask((int)field.Length) << (int)(field.Bit - 1);
                ulong bits = (raw >> offset) << (int)(field.Bit - 1);
                memory = (memory & ~mask) | (bits & mask);
                offset += (int)field.Length;
            }
            location.SetMemoryLocation(setter, memory, time);
        }

        /// <summary>
        /// A parameter with the same definition that decodes another location.
        /// </summary>
        internal MemoryParameter BindTo(MemoryLocation other)
        {
            return new MemoryParameter(other, definition);
        }

        private int Width
        {
            get { return Fields.Sum(f => (int)f.Length); }
        }

        private bool IsTwosComplement
        {
            get { return signed && Encoding == DataEncoding.BNR; }
        }

        /// <summary>
        /// Joins the fields' bits, the first field as the least significant.
        /// </summary>
        private ulong ReadRaw()
        {
            ulong raw = 0;
            int offset = 0;
            foreach (Field field in Fields)
            {
                raw |= ((location.Memory >> (int)(field.Bit - 1)) & Mask((int)field.Length)) << offset;
                offset += (int)field.Length;
            }
            return raw;
        }

        /// <summary>
        /// Raw bits to integer: BCD 4 bits per decimal digit, signed BNR as two's complement over
        /// the width, unsigned BNR as is.
        /// </summary>
        private long Decode(ulong raw)
        {
            int width = Width;
            if (Encoding == DataEncoding.BCD)
            {
                long value = 0;
                long weight = 1;
                for (int shift = 0; shift < width; shift += 4)
                {
                    value += (long)((raw >> shift) & 0xF) * weight;
                    weight *= 10;
                }
                return value;
            }
            if (IsTwosComplement)
            {
                return (long)(raw << (64 - width)) >> (64 - width);
            }
            return (long)raw;
        }

        /// <summary>
        /// Integer to raw bits, the reverse of Decode before the width is applied. A negative or
        /// over 16-digit BCD value loses digits here, so the caller's fit check rejects it.
        /// </summary>
        private ulong Encode(long value)
        {
            if (Encoding != DataEncoding.BCD)
            {
                return (ulong)value;
            }
            ulong raw = 0;
            for (int shift = 0; value > 0 && shift < 64; shift += 4)
            {
                raw |= (ulong)(value % 10) << shift;
                value /= 10;
            }
            return raw;
        }

        private static ulong Mask(int length)
        {
            return length >= 64 ? ulong.MaxValue : (1UL << length) - 1;
        }

        private static uint ParseUInt(string text)
        {
            return uint.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One bit range of a parameter: Bit counts from 1 (the least significant bit of Memory).
    /// </summary>
    public class Field
    {
        internal Field(uint bit, uint length)
        {
            Bit = bit;
            Length = length;
        }

        public uint Bit { get; }
        public uint Length { get; }
    }

    /// <summary>
    /// A named integer value of a parameter, shown instead of the number.
    /// </summary>
    public class Enumeration
    {
        internal Enumeration(long value, string description)
        {
            Value = value;
            Description = description;
        }

        public long Value { get; }
        public string Description { get; }
    }
}
