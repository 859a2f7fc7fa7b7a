/*
 * Checks how a memory location's word is decoded into parameter values, and how writing a value
 * string back changes only that parameter's bits. Each test uses the Location helper, which adds
 * one XML-defined parameter to a fresh map and loads a raw word. The test then reads Value or
 * ValueString, or writes with SetMemoryParameterValueString and inspects Memory. Bit positions in
 * the XML are 1-based, so a parameter at bit 11 sits at shift 10.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Xunit;

namespace SharedMemory.Tests
{
    public class SharedMemoryTests
    {
        // Label 0o310 latitude: 19-bit signed BNR at bits 11-29, 180 / 2^20 degrees per bit.
        private const string Latitude = "<parameter name=\"LAT\" bit=\"11\" length=\"19\" signed=\"True\" resolution=\"0.000171661376953125\" units=\"deg\"/>";
        // Label 0o312 ground speed: 15-bit unsigned BNR at bits 11-25, 0.125 knot per bit.
        private const string GroundSpeed = "<parameter name=\"GS\" bit=\"11\" length=\"15\" resolution=\"0.125\" units=\"kts\"/>";
        /// <summary>
        /// Sixteen bits hold four BCD digits, with no resolution.
        /// </summary>
        private const string Altitude = "<parameter name=\"ALT\" bit=\"11\" length=\"16\" encoding=\"BCD\" units=\"ft\"/>";
        /// <summary>
        /// A 2-bit field where only raw 0 and 1 have descriptions, so 2 and 3 have none.
        /// </summary>
        private const string Mode = "<parameter name=\"MODE\" bit=\"11\" length=\"2\"><enum value=\"0\" desc=\"off\"/><enum value=\"1\" desc=\"on\"/></parameter>";
        /// <summary>
        /// Two 4-bit fields at shifts 10 and 19, leaving bits 15-19 between them unused.
        /// </summary>
        private const string Track = "<parameter name=\"TRK\"><field bit=\"11\" length=\"4\"/><field bit=\"20\" length=\"4\"/></parameter>";
        /// <summary>
        /// Same value as the Latitude resolution attribute, so expected values are computed with
        /// the same double.
        /// </summary>
        private const double LatitudeResolution = 0.000171661376953125;

        /// <summary>
        /// Setter identity used by the helper and by writes whose setter is not checked.
        /// </summary>
        private static readonly object Owner = new object();

        /// <summary>
        /// Builds one location holding memory with one parameter, as the program does.
        /// </summary>
        private static MemoryLocation Location(string parameter, ulong memory)
        {
            // A fresh map per call keeps every location built by the helper independent of the
            // others.
            SharedMemoryMap map = new SharedMemoryMap();
            MemoryLocation location = map.AddNew_MemoryLocation(Owner);
            map.AddNew_MemoryParameter(location, XElement.Parse(parameter));
            location.SetMemoryLocation(Owner, memory, DateTimeOffset.UtcNow);
            return location;
        }

        [Fact]
        public void UnsignedBnrWithResolution_DecodesAsInvariantDouble()
        {
            // 3605 at shift 10 with 0.125 per bit gives 450.625; 0xCA sits in the bits below the
            // parameter.
            MemoryParameter speed = Location(GroundSpeed, 0xCA | (3605UL << 10)).Parameters[0];
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo previous = CultureInfo.CurrentCulture;
            // A culture with a comma decimal separator shows that Value and ValueString ignore the
            // current culture; the finally restores it so other tests are unaffected.
            CultureInfo.CurrentCulture = comma;
            try
            {
                Assert.Equal(450.625, (double)speed.Value);
                Assert.Equal("450.625", speed.ValueString);
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void SignedBnr_DecodesTwosComplementIgnoringOtherBits()
        {
            // 2^19 - 1000 is -1000 in 19-bit two's complement.
            ulong raw = (1UL << 19) - 1000;
            // 0x60000000 sets bits above the parameter's top bit, which must not leak into the
            // sign or magnitude.
            MemoryParameter latitude = Location(Latitude, 0x600000C8 | (raw << 10)).Parameters[0];

            Assert.Equal(-1000 * LatitudeResolution, (double)latitude.Value);
        }

        [Fact]
        public void Bcd_DecodesAndEncodesFourBitsPerDigit()
        {
            // 0x1234 reads as decimal 1234, one digit per nibble.
            MemoryLocation location = Location(Altitude, 0x1234UL << 10);
            MemoryParameter altitude = location.Parameters[0];
            Assert.Equal(1234L, altitude.Value);

            altitude.SetMemoryParameterValueString(Owner, "9876", DateTimeOffset.UtcNow);
            Assert.Equal(0x9876UL << 10, location.Memory);
        }

        [Fact]
        public void Enumeration_DescriptionIsValueStringAndSetsByDescription()
        {
            MemoryLocation location = Location(Mode, 0xC8 | (1UL << 10));
            MemoryParameter mode = location.Parameters[0];
            Assert.Equal("on", mode.ValueString);

            // Raw 3 has no enum entry, so ValueString falls back to the number.
            location.SetMemoryLocation(Owner, 0xC8 | (3UL << 10), DateTimeOffset.UtcNow);
            Assert.Equal("3", mode.ValueString);

            // Writing by description sets the field to 0 and keeps the low 0xC8 bits.
            mode.SetMemoryParameterValueString(Owner, "off", DateTimeOffset.UtcNow);
            Assert.Equal(0xC8UL, location.Memory);
        }

        [Fact]
        public void TwoFields_FirstFieldHoldsLeastSignificantBits()
        {
            // Setting every gap bit checks that they are neither read nor cleared.
            const ulong gap = 0x1FUL << 14;
            MemoryLocation location = Location(Track, (0x5UL << 10) | gap | (0xAUL << 19));
            MemoryParameter track = location.Parameters[0];
            // The first field gives the low nibble 5 and the second gives A, combined as 0xA5.
            Assert.Equal(0xA5L, track.Value);

            // 90 is 0x5A, so A goes to the first field and 5 to the second.
            track.SetMemoryParameterValueString(Owner, "90", DateTimeOffset.UtcNow);
            Assert.Equal((0xAUL << 10) | gap | (0x5UL << 19), location.Memory);
        }

        [Fact]
        public void SetValueString_ChangesOnlyTheParameterBits()
        {
            MemoryLocation location = Location(Latitude, 0xFFFFFFFF);
            object panel = new object();

            // -0.5 / resolution = -2912.7, rounded to -2913.
            location.Parameters[0].SetMemoryParameterValueString(panel, "-0.5", DateTimeOffset.UtcNow);

            ulong raw = (1UL << 19) - 2913;
            // Only the 19 parameter bits are replaced; every other bit stays set.
            Assert.Equal((0xFFFFFFFF & ~(0x7FFFFUL << 10)) | (raw << 10), location.Memory);
            // The object passed to the write becomes the location's setter.
            Assert.Same(panel, location.Setter);
        }

        [Fact]
        public void SetValueString_ThrowsForBadTextOrValueOutOfRange()
        {
            MemoryLocation speed = Location(GroundSpeed, 0xCA);
            MemoryLocation latitude = Location(Latitude, 0xC8);
            MemoryLocation altitude = Location(Altitude, 0);
            MemoryLocation mode = Location(Mode, 0xC8);

            Assert.Throws<FormatException>(() => speed.Parameters[0].SetMemoryParameterValueString(Owner, "fast", DateTimeOffset.UtcNow));
            // Mode has no resolution, so a fractional string is rejected as malformed.
            Assert.Throws<FormatException>(() => mode.Parameters[0].SetMemoryParameterValueString(Owner, "1.5", DateTimeOffset.UtcNow));
            Assert.Throws<ArgumentOutOfRangeException>(() => speed.Parameters[0].SetMemoryParameterValueString(Owner, "-1", DateTimeOffset.UtcNow));
            // 4096 / 0.125 = 32768, one past the 15-bit maximum of 32767.
            Assert.Throws<ArgumentOutOfRangeException>(() => speed.Parameters[0].SetMemoryParameterValueString(Owner, "4096", DateTimeOffset.UtcNow));
            // 45 / resolution = 262144 = 2^18, one past the largest positive 19-bit value.
            Assert.Throws<ArgumentOutOfRangeException>(() => latitude.Parameters[0].SetMemoryParameterValueString(Owner, "45", DateTimeOffset.UtcNow));
            // Five digits do not fit in four BCD nibbles.
            Assert.Throws<ArgumentOutOfRangeException>(() => altitude.Parameters[0].SetMemoryParameterValueString(Owner, "10000", DateTimeOffset.UtcNow));
            // 4 needs three bits; the field has two.
            Assert.Throws<ArgumentOutOfRangeException>(() => mode.Parameters[0].SetMemoryParameterValueString(Owner, "4", DateTimeOffset.UtcNow));
            // Every failed write leaves its word as it was.
            Assert.Equal(0xCAUL, speed.Memory);
            Assert.Equal(0xC8UL, latitude.Memory);
            Assert.Equal(0UL, altitude.Memory);
            Assert.Equal(0xC8UL, mode.Memory);
        }

        [Fact]
        public void Clone_DecodesItsOwnWordAndLeavesTheOriginal()
        {
            ulong original = 0xC8 | (((1UL << 19) - 1000) << 10);
            MemoryLocation location = Location(Latitude, original);
            location.Length = 4;
            object logger = new object();

            // The clone decodes the word passed here, +1000, not the original's -1000.
            MemoryLocation clone = location.Clone(logger, 0xC8 | (1000UL << 10));
            Assert.Equal(1000 * LatitudeResolution, (double)clone.Parameters[0].Value);
            Assert.Same(logger, clone.Setter);
            // Length is carried over to the clone.
            Assert.Equal(4u, clone.Length);

            clone.Parameters[0].SetMemoryParameterValueString(logger, "0", DateTimeOffset.UtcNow);
            Assert.Equal(0xC8UL, clone.Memory);
            // Writing through the clone leaves the original word and value unchanged.
            Assert.Equal(original, location.Memory);
            Assert.Equal(-1000 * LatitudeResolution, (double)location.Parameters[0].Value);
        }

        [Fact]
        public void Payload_RoundTripsLeastSignificantByteFirst()
        {
            MemoryLocation location = Location("<parameter name=\"P\" bit=\"33\" length=\"16\"/>", 0);
            location.Length = 6;

            // Ten bytes are given, but Memory keeps only the first eight, least significant byte
            // first.
            location.SetMemoryPayload(Owner, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, DateTimeOffset.UtcNow);

            Assert.Equal(0x0807060504030201UL, location.Memory);
            // Reading back returns only Length bytes.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, location.GetMemoryPayload());
            // Bit 33 is shift 32, so the 16-bit parameter reads bytes 5 and 6 as 0x0605.
            Assert.Equal(0x0605L, location.Parameters[0].Value);
        }
    }
}
