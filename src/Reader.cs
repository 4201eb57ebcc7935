/*
 * Reads binary data from a memory stream, either as whole values through a BinaryReader or as
 * packed bit fields. Bit reads pull whole bytes into a 64-bit buffer and hand out bits from its
 * least significant end, so a field may span bytes. Leftover bits stay buffered until
 * beginReadBits, finishReadingBits, setPosition or setBinaryReader clears them. A byte read made
 * while bits are buffered skips those bits. AppendData can grow the stream at its end while
 * reading goes on.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class Reader {

        //=====
        // generation
        //===

        // data comes later through setBinaryReader
        public Reader () {
        }

        /// <summary>
        /// Starts with an empty stream of the given capacity; data is added later with AppendData.
        /// </summary>
        public Reader (int memorySize) {
            inputStream = new MemoryStream(memorySize);
            binaryReader = new BinaryReader(inputStream);
        }

        /// <summary>
        /// Copies the whole title file into memory, so the file is closed before any reading and
        /// later seeks act on the copy.
        /// </summary>
        public Reader (string fileName) {
            inputStream = new MemoryStream();
            using (Stream s = TitleContainer.OpenStream(fileName)) {
                s.CopyTo(inputStream);
            }
            inputStream.Position = 0;
            binaryReader = new BinaryReader(inputStream);
        }

        public Reader (byte[] data, int length) {
            // Wraps the caller's array without copying it. The stream is read-only and fixed in
            // length, so reset and AppendData throw NotSupportedException on this reader.
            inputStream = new MemoryStream(data, 0, length, false);
            binaryReader = new BinaryReader(inputStream);
        }

        public void setBinaryReader (BinaryReader reader) {
            binaryReader = reader;
            // Takes over the base stream too, so length, position and appends act on the given
            // reader's stream.
            inputStream = reader.BaseStream;
            readBitsData = 0;
            readBitsBitOffset = 0;
        }

        // empty the buffer
        public void reset() {
            // Drops all bytes; the stream moves a position that lies past the new end back to 0.
            inputStream.SetLength(0);
            readBitsData = 0;
            readBitsBitOffset = 0;
        }

        public int getLength () {
            return (int)inputStream.Length;
        }

        public int getPosition () {
            return (int)inputStream.Position;
        }

        public void setPosition (int position) {
            inputStream.Position = position;
            readBitsData = 0;
            readBitsBitOffset = 0;
        }

        public bool isEOF () {
            return inputStream.Position >= inputStream.Length;
        }

        // append at the end, the read position stays
        public void AppendData (byte[] buf, int length) {
            // Restoring the position lets a read in the middle of a message continue. For example,
            // at position 10 of 20 bytes, appending 5 gives length 25 with the position still at
            // 10.
            long position = inputStream.Position;
            inputStream.Seek(0, SeekOrigin.End);
            inputStream.Write(buf, 0, length);
            inputStream.Position = position;
        }

        public void AppendWriter (Writer w) {
            // Only the writer's bytes up to its current position are taken.
            AppendData(w.getBytes(), w.getPosition());
        }

        public void AppendToWriter (Writer w) {
            long position = inputStream.Position;
            // Copies every byte from the start, including ones already read, then puts the
            // position back. The bit buffer is left as it was.
            inputStream.Position = 0;
            int b;
            while ((b = inputStream.ReadByte()) != -1) {
                w.writeByte((byte)b);
            }
            inputStream.Position = position;
        }

        //=====
        // read methods
        //===

        public byte readByte () {
            return binaryReader.ReadByte();
        }

        public int readInt () {
            return binaryReader.ReadInt32();
        }

        public float readFloat () {
            return binaryReader.ReadSingle();
        }

        public Vector3 readVect () {
            float x = binaryReader.ReadSingle();
            float y = binaryReader.ReadSingle();
            float z = binaryReader.ReadSingle();
            return new Vector3(x, y, z);
        }

        public void readByteArray (byte[] buf, int length) {
            int read = 0;
            while (read < length) {
                // Read may return fewer bytes than asked, so it loops; a return of 0 means the
                // stream ended first.
                int n = binaryReader.Read(buf, read, length - read);
                if (n <= 0) {
                    throw new EndOfStreamException();
                }
                read += n;
            }
        }

        public string readBitString () {
            // Reuses one buffer for all strings. Each byte is read as 8 bits and a zero byte ends
            // the string, so a string need not start on a byte boundary.
            readBitStringBytes.SetLength(0);
            byte b;
            while ((b = (byte)readBitUnsignedValue(8)) != 0) {
                readBitStringBytes.WriteByte(b);
            }
            // The length bounds the decode, because GetBuffer returns the whole backing array,
            // which can be longer than the bytes written.
            return Encoding.UTF8.GetString(readBitStringBytes.GetBuffer(), 0, (int)readBitStringBytes.Length);
        }

        public void beginReadBits () {
            readBitsData = 0;
            readBitsBitOffset = 0;
        }

        // drops the padding bits of the last byte
        public void finishReadingBits () {
            readBitsData = 0;
            readBitsBitOffset = 0;
        }

        public uint readBitUnsignedValue (int numBits) {
            // Tops up one whole byte at a time until enough bits are held. At most 7 bits are left
            // over, so a 32-bit read needs at most 39 bits, which fits in the long.
            while (readBitsBitOffset < numBits) {
                // New bytes go above the bits already held, so bits come out low first. After byte
                // 0xB4, a 3-bit read gives 4 and a 5-bit read then gives 22.
                readBitsData |= ((long)binaryReader.ReadByte()) << readBitsBitOffset;
                readBitsBitOffset += 8;
            }
            uint value = (uint)(readBitsData & ((1L << numBits) - 1));
            readBitsData >>= numBits;
            readBitsBitOffset -= numBits;
            return value;
        }

        public int readBitValue (int numBits) {
            long bits = readBitUnsignedValue(numBits);
            // Sign-extends by two's complement. With 8 bits, 200 has its top bit set and becomes
            // 200 - 256 = -56; a width of 0 gives 0.
            if (numBits > 0 && (bits & (1L << (numBits - 1))) != 0) {
                bits -= (1L << numBits);
            }
            return (int)bits;
        }

        private float readFloatAsInt () {
            int wholePart = readBitValue(32);
            uint fracPart = readBitUnsignedValue(32);
            // The whole part is a signed 32-bit value and the fraction is 32 bits over 2^32-1.
            // Whole 3 with fraction 0x80000000 gives about 3.5, so -0.25 comes out of whole -1
            // plus a fraction of 0.75.
            return (float)(wholePart + (double)fracPart / UInt32.MaxValue);
        }

        public Vector3 readVectAsInt () {
            float x = readFloatAsInt();
            float y = readFloatAsInt();
            float z = readFloatAsInt();
            return new Vector3(x, y, z);
        }

        public Vector3 readCompactVectBits () {
            // A 5-bit width from 0 to 31 applies to all three signed components, which are in
            // units of 1/255. At width 9, x = -255 gives -1.0.
            int numBits = (int)readBitUnsignedValue(5);
            float x = readBitValue(numBits) / 255.0f;
            float y = readBitValue(numBits) / 255.0f;
            float z = readBitValue(numBits) / 255.0f;
            return new Vector3(x, y, z);
        }

        public Vector3 readCompactPositionVarBits () {
            // Adds an unsigned fraction in 1/255 steps to each whole coordinate. X = -3 with 128
            // gives about -2.498.
            Vector3 v = readCompactPositionVarBitsLowAccuracy();
            v.X += readBitUnsignedValue(8) / 255.0f;
            v.Y += readBitUnsignedValue(8) / 255.0f;
            v.Z += readBitUnsignedValue(8) / 255.0f;
            return v;
        }

        public Vector3 readCompactPositionVarBitsLowAccuracy () {
            Vector3 v;
            // A 1 bit picks the short form, whose field widths and lowest values come from Common.
            // Otherwise each coordinate is a signed 16-bit whole number.
            if (readBitUnsignedValue(1) == 1) {
                v.X = (int)readBitUnsignedValue(Common.numBitsForCompactVectX) + Common.minOffsetForCompactVectX;
                v.Y = (int)readBitUnsignedValue(Common.numBitsForCompactVectY) + Common.minOffsetForCompactVectY;
                v.Z = (int)readBitUnsignedValue(Common.numBitsForCompactVectZ) + Common.minOffsetForCompactVectZ;
            } else {
                v.X = readBitValue(16);
                v.Y = readBitValue(16);
                v.Z = readBitValue(16);
            }
            return v;
        }

        public Vector3 readLowAccuracyTiltYawAngleBits () {
            // Maps 0..255 onto 0..2π, so 255 is a full turn, the same as 0; z is always 0.
            float x = readBitUnsignedValue(8) * MathHelper.TwoPi / 255;
            float y = readBitUnsignedValue(8) * MathHelper.TwoPi / 255;
            return new Vector3(x, y, 0);
        }

        public Vector3 readLowAccuracyNormalVectorBits () {
            // Maps 0 to -1, 255 to 1 and 128 to about 0.004. The result is not normalised.
            float x = readBitUnsignedValue(8) / 255.0f * 2 - 1;
            float y = readBitUnsignedValue(8) / 255.0f * 2 - 1;
            float z = readBitUnsignedValue(8) / 255.0f * 2 - 1;
            return new Vector3(x, y, z);
        }

        public Vector3 readTiltYawAngleBits () {
            // Scales signed 16 bits so that 32767 is π and -32768 is slightly past -π.
            float x = readBitValue(16) * MathHelper.Pi / 32767;
            float y = readBitValue(16) * MathHelper.Pi / 32767;
            return new Vector3(x, y, 0);
        }

        public void readClientUpdate6MsVarBits (out byte ms1, out byte ms2, out byte ms3, out byte ms4, out byte ms5, out byte ms6) {
            uint b = readBitUnsignedValue(8);
            // A first byte of 0xFF flags six raw bytes. Any other byte starts a 24-bit field of
            // six 4-bit values, each plus 26, giving 26 to 41. A field of 0x21 gives ms1 = 27, ms2
            // = 28 and the rest 26. The short form cannot encode both ms1 and ms2 as 41.
            if (b != 0xFF) {
                uint val = b | (readBitUnsignedValue(8) << 8) | (readBitUnsignedValue(8) << 16);
                ms1 = (byte)((val & 15) + 26);
                ms2 = (byte)(((val >> 4) & 15) + 26);
                ms3 = (byte)(((val >> 8) & 15) + 26);
                ms4 = (byte)(((val >> 12) & 15) + 26);
                ms5 = (byte)(((val >> 16) & 15) + 26);
                ms6 = (byte)(((val >> 20) & 15) + 26);
            } else {
                ms1 = (byte)readBitUnsignedValue(8);
                ms2 = (byte)readBitUnsignedValue(8);
                ms3 = (byte)readBitUnsignedValue(8);
                ms4 = (byte)readBitUnsignedValue(8);
                ms5 = (byte)readBitUnsignedValue(8);
                ms6 = (byte)readBitUnsignedValue(8);
            }
        }

        // twin of Writer.writeCompactVect6VarBits
        public void readCompactVect62Bits (out Vector3 v1, out Vector3 v2, out Vector3 v3, out Vector3 v4, out Vector3 v5, out Vector3 v6) {
            // Reads all six x values first, then all six y values, then all six z values.
            readCompactVect6Component(readCompactVect62_sx);
            readCompactVect6Component(readCompactVect62_sy);
            readCompactVect6Component(readCompactVect62_sz);
            // The stored components are halved, so every result is an even integer: a stored -3
            // gives -6.
            v1 = new Vector3(readCompactVect62_sx[0], readCompactVect62_sy[0], readCompactVect62_sz[0]) * 2;
            v2 = new Vector3(readCompactVect62_sx[1], readCompactVect62_sy[1], readCompactVect62_sz[1]) * 2;
            v3 = new Vector3(readCompactVect62_sx[2], readCompactVect62_sy[2], readCompactVect62_sz[2]) * 2;
            v4 = new Vector3(readCompactVect62_sx[3], readCompactVect62_sy[3], readCompactVect62_sz[3]) * 2;
            v5 = new Vector3(readCompactVect62_sx[4], readCompactVect62_sy[4], readCompactVect62_sz[4]) * 2;
            v6 = new Vector3(readCompactVect62_sx[5], readCompactVect62_sy[5], readCompactVect62_sz[5]) * 2;
        }

        private void readCompactVect6Component (int[] s) {
            // A 1 bit means all six are zero. Otherwise the first value is signed 8 bits, then one
            // bit says whether all six repeat it. If they don't, each later value has its own bit:
            // 1 repeats the previous value, 0 reads a new one. For example, 0, 5, 0, then 1, 1, 0,
            // -2, 1, 1 gives 5, 5, 5, -2, -2, -2.
            if (readBitUnsignedValue(1) == 1) {
                for (int i=0; i<6; i++) {
                    s[i] = 0;
                }
                return;
            }
            s[0] = readBitValue(8);
            bool allSame = readBitUnsignedValue(1) == 1;
            for (int i=0; i<5; i++) {
                if (allSame || readBitUnsignedValue(1) == 1) {
                    s[i+1] = s[i];
                } else {
                    s[i+1] = readBitValue(8);
                }
            }
        }

        //=====
        // reading data
        //===

        private long readBitsData;
        /// <summary>
        /// Number of valid bits in readBitsData; it is 0 to 7 between reads.
        /// </summary>
        private int readBitsBitOffset;

        BinaryReader binaryReader;
        Stream inputStream;

        // these are arrays to reduce memory allocations
        MemoryStream readBitStringBytes = new MemoryStream(64);
        int[] readCompactVect62_sx = new int[6];
        int[] readCompactVect62_sy = new int[6];
        int[] readCompactVect62_sz = new int[6];
    }
}
