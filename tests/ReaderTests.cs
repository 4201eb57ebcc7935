/*
 * Exercises the Reader/Writer serializer pair: values go into a Writer, reach a Reader through
 * AppendWriter, AppendData, a byte array or an attached BinaryReader, and are read back in the
 * same order and width. Bit sections are bracketed by beginWriteBits/finishWriteBits and
 * beginReadBits/finishReadingBits, and isEOF confirms the reader consumed exactly what was
 * written. The vector test changes the static Common compact-vector settings and restores them in
 * finally, because other code reads the same statics. The last test checks that MyMutex can be
 * locked again by its holder and still blocks other threads.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace SelroBex.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Wraps a Writer's bytes in a new Reader; the stream test appends far more than a
        /// Reader(4) argument, so the constructor value does not cap what can be appended.
        /// </summary>
        static Reader ReaderFor(Writer w)
        {
            Reader r = new Reader(16);
            r.AppendWriter(w);
            return r;
        }

        // the local server -> client stream: [int32 length][bit-packed packet] chunks appended while the client reads
        [Fact]
        public void LengthPrefixedChunksAppendBehindTheReadPosition()
        {
            // Payload of 36 bits, a 4-bit value 8 then a 32-bit value, flushed by finishWriteBits
            // so that getPosition gives its length in bytes.
            Writer packet = new Writer();
            packet.beginWriteBits();
            packet.writeBitUnsignedValue(8, 4);
            packet.writeBitUnsignedValue(123456, 32);
            packet.finishWriteBits();
            Writer header = new Writer();
            // The header is that byte length as a 4-byte int, which is why the position checked
            // below is 4 + length.
            header.writeInt(packet.getPosition());

            Reader stream = new Reader(4);
            stream.AppendWriter(header);
            stream.AppendWriter(packet);
            // The length is read before the second chunk is appended, so the test shows that
            // appending behind the read position leaves it where it was.
            int length = stream.readInt();
            stream.AppendWriter(header);
            stream.AppendWriter(packet);
            byte[] buffer = new byte[64];
            // Exactly length bytes are copied into the larger buffer; the second header and packet
            // stay unread, so the stream is not at EOF.
            stream.readByteArray(buffer, length);
            Assert.Equal(4 + length, stream.getPosition());
            Assert.False(stream.isEOF());

            // The copied payload is decoded in a separate Reader, one packet at a time; EOF after
            // finishReadingBits shows nothing followed the 36 bits and their padding.
            Reader chunk = new Reader(4);
            chunk.AppendData(buffer, length);
            chunk.beginReadBits();
            Assert.Equal(8u, chunk.readBitUnsignedValue(4));
            Assert.Equal(123456u, chunk.readBitUnsignedValue(32));
            chunk.finishReadingBits();
            Assert.True(chunk.isEOF());

            // reset drops everything appended, including the unread second chunk, leaving length 0
            // and EOF.
            stream.reset();
            Assert.Equal(0, stream.getLength());
            Assert.True(stream.isEOF());
        }

        // packets without an end marker: isEOF must hold right after the last real bit
        [Fact]
        public void BitValuesOfEveryWidthRoundTripAndEndWithTheData()
        {
            Writer w = new Writer();
            w.beginWriteBits();
            // Each width n from 1 to 32 gets its largest unsigned value and the negative value
            // -(2^(n-2)); for n = 4 that is 15 and -4. Width 32 needs uint.MaxValue because C#
            // masks the shift count, so 1u << 32 is 1u and the expression would give 0. Width 1
            // writes 0, since one signed bit leaves no room for a negative value.
            for (int n = 1; n <= 32; n++)
            {
                w.writeBitUnsignedValue(n == 32 ? uint.MaxValue : (1u << n) - 1, n);
                w.writeBitValue(n == 1 ? 0 : -(1 << (n - 2)), n);
            }
            // A zero-width field must consume no bits; the matching read returns 0.
            w.writeBitUnsignedValue(0, 0);
            // A non-ASCII character checks that readBitString restores the text unchanged.
            w.writeBitString("Gamer ü");
            w.writeBitValue(int.MinValue, 32);
            // A short field after the string and the 32-bit minimum, so the EOF check follows a
            // plain value rather than the string.
            w.writeBitUnsignedValue(5, 3);
            w.finishWriteBits();

            Reader r = ReaderFor(w);
            r.beginReadBits();
            for (int n = 1; n <= 32; n++)
            {
                Assert.Equal(n == 32 ? uint.MaxValue : (1u << n) - 1, r.readBitUnsignedValue(n));
                Assert.Equal(n == 1 ? 0 : -(1 << (n - 2)), r.readBitValue(n));
            }
            Assert.Equal(0u, r.readBitUnsignedValue(0));
            Assert.Equal("Gamer ü", r.readBitString());
            Assert.Equal(int.MinValue, r.readBitValue(32));
            Assert.Equal(5u, r.readBitUnsignedValue(3));
            // Checked before finishReadingBits: the end must be seen while still inside the bit
            // section, right after the last real bit.
            Assert.True(r.isEOF());
            r.finishReadingBits();
        }

        [Fact]
        public void VectorAndAngleFormatsRoundTrip()
        {
            // Saves the static compact-vector settings so the finally block can put them back.
            short[] offsets = { Common.minOffsetForCompactVectX, Common.minOffsetForCompactVectY, Common.minOffsetForCompactVectZ };
            byte[] bits = { Common.numBitsForCompactVectX, Common.numBitsForCompactVectY, Common.numBitsForCompactVectZ };
            // With 10 bits per axis, inRoom lies within 1023 of each minimum offset on every axis,
            // while outside's X of 3000 is far beyond it, so both position calls are exercised on
            // both sides of that span.
            Common.minOffsetForCompactVectX = Common.minOffsetForCompactVectZ = -257;
            Common.minOffsetForCompactVectY = -1;
            Common.numBitsForCompactVectX = Common.numBitsForCompactVectY = Common.numBitsForCompactVectZ = 10;
            try
            {
                Vector3 inRoom = new Vector3(-123.25f, 40.5f, 200.75f);
                Vector3 outside = new Vector3(3000.5f, -700.25f, 12.5f);
                Vector3 angle = new Vector3(-2.5f, 1.25f, 0);
                Writer w = new Writer();
                w.beginWriteBits();
                w.writeVectAsInt(new Vector3(-1234.5678f, 0.001f, 98765.4f));
                w.writeCompactVectBits(new Vector3(0.5f, -0.25f, 3f));
                w.writeCompactPositionVarBits(inRoom);
                w.writeCompactPositionVarBits(outside);
                w.writeCompactPositionVarBitsLowAccuracy(inRoom);
                w.writeCompactPositionVarBitsLowAccuracy(outside);
                w.writeLowAccuracyTiltYawAngleBits(angle);
                w.writeLowAccuracyNormalVectorBits(new Vector3(0, 0, -2));
                w.writeTiltYawAngleBits(angle);
                w.finishWriteBits();

                Reader r = ReaderFor(w);
                r.beginReadBits();
                AssertNear(new Vector3(-1234.5678f, 0.001f, 98765.4f), r.readVectAsInt(), 0.01f);
                // Tolerances are per-axis steps; AssertNear scales them by 1.8 to cover an error
                // on all three axes at once.
                AssertNear(new Vector3(0.5f, -0.25f, 3f), r.readCompactVectBits(), 1 / 255f);
                AssertNear(inRoom, r.readCompactPositionVarBits(), 1 / 255f);
                AssertNear(outside, r.readCompactPositionVarBits(), 1 / 255f);
                // The low-accuracy form truncates toward zero: -123.25 becomes -123 and -700.25
                // becomes -700, not -701.
                Assert.Equal(new Vector3(-123, 40, 200), r.readCompactPositionVarBitsLowAccuracy());
                Assert.Equal(new Vector3(3000, -700, 12), r.readCompactPositionVarBitsLowAccuracy());
                // The low-accuracy angle form wraps the negative tilt into 0..2π, so -2.5 comes
                // back as 2π - 2.5, about 3.78.
                AssertNear(new Vector3(MathHelper.TwoPi - 2.5f, 1.25f, 0), r.readLowAccuracyTiltYawAngleBits(), 0.03f);
                // The normal (0, 0, -2) is returned at unit length.
                AssertNear(new Vector3(0, 0, -1), r.readLowAccuracyNormalVectorBits(), 0.01f);
                // The full-accuracy form returns -2.5 without wrapping.
                AssertNear(angle, r.readTiltYawAngleBits(), 0.001f);
                Assert.True(r.isEOF());
            }
            finally
            {
                Common.minOffsetForCompactVectX = offsets[0];
                Common.minOffsetForCompactVectY = offsets[1];
                Common.minOffsetForCompactVectZ = offsets[2];
                Common.numBitsForCompactVectX = bits[0];
                Common.numBitsForCompactVectY = bits[1];
                Common.numBitsForCompactVectZ = bits[2];
            }
        }

        // the client update: six frame times and six wanted speeds, each in its compact and its escaped form
        [Fact]
        public void ClientUpdateTimesAndSpeedsRoundTrip()
        {
            // The sixth speed's Z of 300 is read back as 254, the largest Z this format returns;
            // the other values come back exactly.
            Vector3[] speeds = { new Vector3(0, 20, 100), new Vector3(0, 20, 100), new Vector3(0, 20, -100),
                new Vector3(0, 20, -100), new Vector3(0, 20, 254), new Vector3(0, 20, 300) };
            Writer w = new Writer();
            w.beginWriteBits();
            w.writeClientUpdate6MsVarBits(26, 30, 41, 26, 33, 28);
            w.writeClientUpdate6MsVarBits(41, 41, 30, 26, 26, 26);
            // This set includes 200 and 0, outside the range of the first two sets, and all six
            // still round-trip exactly.
            w.writeClientUpdate6MsVarBits(16, 200, 30, 26, 26, 0);
            w.writeCompactVect6VarBits(speeds[0], speeds[1], speeds[2], speeds[3], speeds[4], speeds[5]);
            w.finishWriteBits();

            Reader r = ReaderFor(w);
            r.beginReadBits();
            byte[][] expected = { new byte[] { 26, 30, 41, 26, 33, 28 }, new byte[] { 41, 41, 30, 26, 26, 26 }, new byte[] { 16, 200, 30, 26, 26, 0 } };
            foreach (byte[] ms in expected)
            {
                byte[] m = new byte[6];
                r.readClientUpdate6MsVarBits(out m[0], out m[1], out m[2], out m[3], out m[4], out m[5]);
                Assert.Equal(ms, m);
            }
            Vector3[] v = new Vector3[6];
            r.readCompactVect62Bits(out v[0], out v[1], out v[2], out v[3], out v[4], out v[5]);
            Assert.Equal(new[] { new Vector3(0, 20, 100), new Vector3(0, 20, 100), new Vector3(0, 20, -100),
                new Vector3(0, 20, -100), new Vector3(0, 20, 254), new Vector3(0, 20, 254) }, v);
            Assert.True(r.isEOF());
        }

        // an entity delta of unknown entity is skipped by its WriteBitsToWriter header (GameClient.ProcessPacket_EntityDelta)
        [Fact]
        public void BitsWrittenIntoAnotherWriterCanBeSkippedByTheirHeader()
        {
            // The delta holds 22 bits, 13 plus 9. A header of whole bytes plus leftover bits under
            // 8 (all a 3-bit field can hold) describes that as 2 bytes and 6 bits.
            Writer delta = new Writer();
            delta.beginWriteBits();
            delta.writeBitValue(-5, 13);
            delta.writeBitUnsignedValue(99, 9);
            Writer w = new Writer();
            w.beginWriteBits();
            // The delta's bits are copied into w's open bit section together with the header that
            // the reader uses below to skip them.
            delta.WriteBitsToWriter(w);
            w.writeBitUnsignedValue(0x2A, 6);
            w.finishWriteBits();

            Reader r = ReaderFor(w);
            r.beginReadBits();
            int numBytes = (int)r.readBitUnsignedValue(8);
            int numBits = (int)r.readBitUnsignedValue(3);
            for (int i = 0; i < numBytes; i++)
                r.readBitUnsignedValue(8);
            r.readBitUnsignedValue(numBits);
            // Reading 0x2A right after the skip proves the header counted the delta's bits
            // exactly.
            Assert.Equal(0x2Au, r.readBitUnsignedValue(6));
        }

        // a remote packet: the reader reads a PacketReader's stream; recording copies it whole without moving the read
        [Fact]
        public void AttachedBinaryReaderIsReadAndRecordedWhole()
        {
            MemoryStream packet = new MemoryStream(new byte[] { 3, 0x81, 0xFF, 7 });
            Reader r = new Reader();
            r.setBinaryReader(new BinaryReader(packet));
            r.beginReadBits();
            // The first 4 bits read give 3, the low nibble of the first byte, so bits are taken
            // from the least significant end.
            Assert.Equal(3u, r.readBitUnsignedValue(4));
            Writer recorder = new Writer();
            // The recorder gets all 4 bytes although only 4 bits have been read, and the next
            // reads continue at bit 4: the high nibble 0, then bytes 0x81 and 0xFF as 0xFF81,
            // lowest byte first.
            r.AppendToWriter(recorder);
            Assert.Equal(4, recorder.getPosition());
            Assert.Equal(new byte[] { 3, 0x81, 0xFF, 7 }, recorder.getBytes()[0..4]);
            Assert.Equal(0u, r.readBitUnsignedValue(4));
            Assert.Equal(0xFF81u, r.readBitUnsignedValue(16));
            Assert.Equal(4, r.getLength());
        }

        // the replay thread peeks a packet's type with bits, then rewinds and copies its bytes
        [Fact]
        public void ReplayDataRewindsAfterPeekingBits()
        {
            // The array has 10 bytes but the Reader is given 9, so the final byte lies past the
            // end. readInt reads 5 from the first four bytes, lowest byte first.
            byte[] data = { 5, 0, 0, 0, 0x18, 0x32, 0, 0, 0xF0, 0x99 };
            Reader r = new Reader(data, 9);
            Assert.Equal(5, r.readInt());
            int position = r.getPosition();
            r.beginReadBits();
            Assert.Equal(8u, r.readBitUnsignedValue(4));
            // The bit section is closed before rewinding to the saved position, so the next byte
            // read returns 0x18 again.
            r.finishReadingBits();
            r.setPosition(position);
            Assert.Equal(0x18, r.readByte());
            // Consumes one byte (0x32); with the 3 bytes that follow, 4 + 1 + 1 + 3 = 9 bytes are
            // read, reaching the given length.
            r.readBitUnsignedValue(8);
            byte[] rest = new byte[3];
            r.readByteArray(rest, 3);
            Assert.True(r.isEOF());
            // The read past the given length throws although the array still holds a tenth byte.
            Assert.Throws<EndOfStreamException>(() => r.readByte());
        }

        [Fact]
        public void MyMutexIsReentrantAndExcludesOtherThreads()
        {
            // Taken twice by the same thread, so one Unlock must leave it held.
            MyMutex mutex = new MyMutex();
            mutex.Lock();
            mutex.Lock();
            bool otherGotIt = false;
            Thread other = new Thread(() => { mutex.Lock(); otherGotIt = true; mutex.Unlock(); });
            other.Start();
            mutex.Unlock();
            // After only one Unlock the other thread is still waiting 200 ms later, showing that
            // nested locks are counted.
            Assert.False(other.Join(200));
            Assert.False(otherGotIt);
            mutex.Unlock();
            Assert.True(other.Join(5000));
            Assert.True(otherGotIt);
        }

        static void AssertNear(Vector3 expected, Vector3 actual, float tolerance)
        {
            // The 1.8 factor is just above √3 ≈ 1.73, so every axis may be off by the full
            // tolerance at once.
            Assert.True((expected - actual).Length() <= tolerance * 1.8f, "expected " + expected + " got " + actual);
        }
    }
}
