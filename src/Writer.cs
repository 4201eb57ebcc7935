/*
 * Builds a binary message in a growable in-memory buffer, either as whole little-endian values
 * through a BinaryWriter or packed bit by bit. Bit packing keeps an accumulator and a bit offset
 * shared by all the bit methods. beginWriteBits clears them, each write ORs its low bits in above
 * the pending ones and flushes full bytes least significant first, and finishWriteBits pads and
 * flushes the last partial byte. On top of that sit encoders for positions, directions, angles,
 * timing values and runs of six vectors, which pick short forms when the values fit. Output is
 * read up to the stream position or copied into another Writer.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class Writer {

        //=====
        // generation
        //===

        public Writer () {
            // Starts with 1024 bytes of capacity; the MemoryStream grows beyond that as needed.
            outputStream = new MemoryStream(1024);
            binaryWriter = new BinaryWriter(outputStream);
        }

        public Writer (int memorySize) {
            outputStream = new MemoryStream(memorySize);
            binaryWriter = new BinaryWriter(outputStream);
        }

        // reset to the beginning to write or read if streaming
        public void reset() {
            // Only moves the write position back to 0. Earlier bytes stay in the buffer until
            // overwritten, and the bit accumulator and offset are not cleared.
            binaryWriter.Seek(0, SeekOrigin.Begin);
        }

        // get the current size of the reader
        public int getPosition () {
            // Counts the whole bytes before the write position; bits still pending in the
            // accumulator are not included.
            return (int)binaryWriter.BaseStream.Position;
        }

        public byte[] getBytes() {
            // GetBuffer returns the stream's whole underlying array, usually longer than what was
            // written, so callers pair it with getPosition as the length.
            return outputStream.GetBuffer();
        }

        //=====
        // write methods
        //===

        public void writeByte (byte b) {
            // A write error is logged to the debug output and swallowed, so the caller carries on
            // with whatever the stream holds; the other try-wrapped writers follow the same
            // pattern.
            try {
                binaryWriter.Write(b);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        public void writeShort (short s) {
            try {
                binaryWriter.Write(s);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        public void writeUShort (ushort s) {
            try {
                binaryWriter.Write(s);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        public void writeInt (int i) {
            try {
                binaryWriter.Write(i);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        /// <summary>
        /// Encodes a float as a signed 32-bit whole part and an unsigned 32-bit fraction in units
        /// of 1/UInt32.MaxValue. Both go through the bit accumulator, so the call belongs between
        /// beginWriteBits and finishWriteBits.
        /// </summary>
        public void writeFloatAsInt (float f) {
            try {

                // The cast truncates toward zero, so negatives step down one to keep the fraction
                // positive. -1.25 gives whole part -2 and fraction 0.75 * 4294967295, or
                // 3221225471 after truncation; 2.5 gives 2 and 2147483647.
                int wholePart = (int)f;
                if (f < 0)
                {
                    wholePart -= 1;
                }
                // An exact negative integer steps down as well: -2.0 gives -3 with the fraction at
                // its maximum, 4294967295.
                uint fracPart = (uint)((long)(((double)f - wholePart) * (double)UInt32.MaxValue) & UInt32.MaxValue);

                // Write value using bits
                writeBitValue( wholePart, 32);
                writeBitUnsignedValue( fracPart, 32);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        /// <summary>
        /// Writes the raw UTF-8 bytes, then one zero byte as terminator, straight to the stream
        /// rather than through the bit accumulator.
        /// </summary>
        public void writeString (string str) {
            try {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
                for (int i=0; i<bytes.Length; i++) {
                    binaryWriter.Write(bytes[i]);
                }
                binaryWriter.Write((byte)0);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        /// <summary>
        /// Same byte layout as writeString, but every byte goes through the bit accumulator, so it
        /// lines up with the surrounding bit fields instead of starting on a byte boundary.
        /// </summary>
        public void writeBitString (string str) {
            try {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);

                for (int i=0; i<bytes.Length; i++) {
                    writeBitUnsignedValue (bytes [i], 8);
                }
                writeBitUnsignedValue(0, 8);
            }
            catch (Exception e) {
                Debug.WriteLine("exception"+e.ToString());
            }
        }

        /// <summary>
        /// Starts a run of bit writes; any bits still pending from an unfinished earlier run are
        /// discarded.
        /// </summary>
        public void beginWriteBits () {
            writeBitsData = 0;
            writeBitsBitOffset = 0;
            writeBitsBytesWritten = 0;
            isWritingBits = true;
        }

        /// <summary>
        /// Masks value to numBits, shifts it above the pending bits and flushes each complete byte,
        /// least significant first. From offset 0, writing 5 in 3 bits gives data 5 and offset 3;
        /// then 0x1F in 6 bits gives data 0xFD and offset 9, so byte 0xFD is written and one zero
        /// bit stays pending. The offset is below 8 on entry, so up to 32 bits fit in the 64-bit
        /// accumulator.
        /// </summary>
        public void writeBitUnsignedValue (uint value, int numBits) {
            writeBitsData |= ((value & ((1L << numBits) - 1)) << writeBitsBitOffset);
            writeBitsBitOffset += numBits;
            while (writeBitsBitOffset >= 8) {
                binaryWriter.Write((byte)(writeBitsData & 0xFF));
                writeBitsBytesWritten++;
                writeBitsData >>= 8;
                writeBitsBitOffset -= 8;
            }
        }

        /// <summary>
        /// Signed counterpart: a negative value is stored as its numBits-wide two's complement, (1
        /// &lt;&lt; numBits) + value, so -3 in 8 bits becomes 253. A value wider than numBits, sign
        /// included, loses its high bits to the mask.
        /// </summary>
        public void writeBitValue (int value, int numBits) {
            long bits = 0;

            if (value > -1) {
                bits = value;
            } else {
                bits = (1L << numBits) + value;
            }

            writeBitsData |= ((bits & ((1L << numBits) - 1)) << writeBitsBitOffset);
            writeBitsBitOffset += numBits;
            while (writeBitsBitOffset >= 8) {
                binaryWriter.Write((byte)(writeBitsData & 0xFF));
                writeBitsBytesWritten++;
                writeBitsData >>= 8;
                writeBitsBitOffset -= 8;
            }
        }

        /// <summary>
        /// Pads the last partial byte with zero high bits, after which getPosition covers every bit
        /// written.
        /// </summary>
        public void finishWriteBits () {
            if (writeBitsBitOffset != 0) {
                binaryWriter.Write((byte)(writeBitsData & 0xFF));
                writeBitsBytesWritten++;
                writeBitsBitOffset = 0;
            }
            isWritingBits = false;
        }

        /// <summary>
        /// Returns the smallest width that holds the magnitude plus a sign bit: 5 needs 3 magnitude
        /// bits, so 4 in all, and 0 gives 1.
        /// </summary>
        public static int numBitsForSignedValue (int value) {
            int numBits = 0;
            while (((1 << numBits) <= Math.Abs(value))) {
                numBits++;
            }
            numBits++; // sign bit
            return numBits;
        }

        /// <summary>
        /// Returns the width needed for the magnitude alone, with no sign bit: 255 gives 8 and 0
        /// gives 0.
        /// </summary>
        public static int numBitsForUnsignedValue (uint value) {
            int numBits = 0;
            while ((1 << numBits) <= Math.Abs((long)value)) {
                numBits++;
            }
            return numBits;
        }

        /// <summary>
        /// Packs six timing values into 3 bytes when each lies in 26..41, storing each as a 4-bit
        /// offset from 26. Otherwise it writes a 0xFF marker followed by all six as raw bytes,
        /// keeping only the low 8 bits of each.
        /// </summary>
        public void writeClientUpdate6MsVarBits (int ms1, int ms2, int ms3, int ms4, int ms5, int ms6) {
            int ms1zero = ms1 - 26;
            int ms2zero = ms2 - 26;
            int ms3zero = ms3 - 26;
            int ms4zero = ms4 - 26;
            int ms5zero = ms5 - 26;
            int ms6zero = ms6 - 26;

            if (ms1zero >= 0 && ms1zero < 16
                && ms2zero >= 0 && ms2zero < 16
                && ms3zero >= 0 && ms3zero < 16
                && ms4zero >= 0 && ms4zero < 16
                && ms5zero >= 0 && ms5zero < 16
                && ms6zero >= 0 && ms6zero < 16) {
                    // ms1zero fills the lowest nibble and ms6zero the highest: six values of 30
                    // give 4 each, so val is 0x444444 and is written as bytes 0x44, 0x44, 0x44.
                    int val = ms1zero | (ms2zero << 4) | (ms3zero << 8) | (ms4zero << 12) | (ms5zero << 16) | (ms6zero << 20);

                    // A first byte of 0xFF, which occurs when ms1 and ms2 are both 41, would look
                    // like the marker, so that case also takes the long form; the first byte alone
                    // tells the two forms apart.
                    if ((val & 0xFF) != 0xFF) {
                        writeBitUnsignedValue ((byte)(val & 0xFF), 8);
                        writeBitUnsignedValue ((byte)((val >> 8) & 0xFF), 8);
                        writeBitUnsignedValue ((byte)((val >> 16) & 0xFF), 8);
                    } else {
                        writeBitUnsignedValue (0xFF, 8);

                        writeBitUnsignedValue ((byte)ms1, 8);
                        writeBitUnsignedValue ((byte)ms2, 8);
                        writeBitUnsignedValue ((byte)ms3, 8);
                        writeBitUnsignedValue ((byte)ms4, 8);
                        writeBitUnsignedValue ((byte)ms5, 8);
                        writeBitUnsignedValue ((byte)ms6, 8);
                    }
                }
            else
            {
                writeBitUnsignedValue ((byte)0xFF, 8);

                writeBitUnsignedValue ((byte)ms1, 8);
                writeBitUnsignedValue ((byte)ms2, 8);
                writeBitUnsignedValue ((byte)ms3, 8);
                writeBitUnsignedValue ((byte)ms4, 8);
                writeBitUnsignedValue ((byte)ms5, 8);
                writeBitUnsignedValue ((byte)ms6, 8);
            }
        }

        /// <summary>
        /// Writes three writeFloatAsInt records, X then Y then Z, 64 bits per component.
        /// </summary>
        public void writeVectAsInt (Vector3 v) {
            writeFloatAsInt(v.X);
            writeFloatAsInt(v.Y);
            writeFloatAsInt(v.Z);
        }

        /// <summary>
        /// Scales each component by 255, truncating toward zero, and writes all three at one shared
        /// width, which is stored first in 5 bits.
        /// </summary>
        public void writeCompactVectBits (Vector3 v) {
            int sx = (int)(v.X * 255);
            int sy = (int)(v.Y * 255);
            int sz = (int)(v.Z * 255);

            // The width comes from the largest magnitude. v = (0.5, -1, 0) gives 127, -255 and 0,
            // so the largest is 255 and the width is 9; -255 is then written as 512 - 255 = 257.
            int largest = Math.Max (Math.Max (Math.Abs(sx), Math.Abs(sy)), Math.Abs(sz));

            int numBits = numBitsForSignedValue(largest);

            writeBitUnsignedValue ((uint)numBits, 5);

            writeBitValue (sx, numBits);
            writeBitValue (sy, numBits);
            writeBitValue (sz, numBits);
        }

        /// <summary>
        /// Splits each coordinate into a whole part and a fraction in 255ths. A 1-bit flag says
        /// whether all three whole parts fit the Common offsets and widths: if so each is stored as
        /// an unsigned offset, if not as 16-bit signed. The three fraction bytes follow in both
        /// cases.
        /// </summary>
        public void writeCompactPositionVarBits (Vector3 v) {

            // first break position vect into two parts for accuracy
            short sx = (short)v.X;
            // Steps down for negatives so the fraction is non-negative: -1.5 becomes -2 with
            // fraction 0.5 * 255 = 127, and an exact -2.0 becomes -3 with fraction 255.
            if (v.X < 0)
            {
                sx -= 1;
            }
            byte sxl = (byte)((int)((v.X - sx) * 255) & 0xff);
            short sy = (short)v.Y;
            if (v.Y < 0) sy -= 1;
            byte syl = (byte)((int)((v.Y - sy) * 255) & 0xff);
            short sz = (short)v.Z;
            if (v.Z < 0) sz -= 1;
            byte szl = (byte)((int)((v.Z - sz) * 255.0f) & 0xff);


            // All three axes must fit; one coordinate out of range sends the whole vector to the
            // 16-bit form.
            if (sx >= Common.minOffsetForCompactVectX && sx < Common.minOffsetForCompactVectX+(1<<Common.numBitsForCompactVectX)
                && sy >= Common.minOffsetForCompactVectY && sy < Common.minOffsetForCompactVectY+(1<<Common.numBitsForCompactVectY)
                && sz >= Common.minOffsetForCompactVectZ && sz < Common.minOffsetForCompactVectZ+(1<<Common.numBitsForCompactVectZ)) {
                writeBitUnsignedValue (1,1); // use compact
                writeBitUnsignedValue ((ushort)(sx - Common.minOffsetForCompactVectX), Common.numBitsForCompactVectX);
                writeBitUnsignedValue((ushort)(sy - Common.minOffsetForCompactVectY), Common.numBitsForCompactVectY);
                writeBitUnsignedValue((ushort)(sz - Common.minOffsetForCompactVectZ), Common.numBitsForCompactVectZ);
            } else {
                writeBitUnsignedValue (0,1);
                writeBitValue(sx, 16);
                writeBitValue(sy, 16);
                writeBitValue(sz, 16);
            }

            writeBitUnsignedValue((ushort)sxl, 8);
            writeBitUnsignedValue((ushort)syl, 8);
            writeBitUnsignedValue((ushort)szl, 8);
        }

        /// <summary>
        /// Same layout as writeCompactPositionVarBits without the fraction bytes; whole parts
        /// truncate toward zero, so -1.5 is stored as -1.
        /// </summary>
        public void writeCompactPositionVarBitsLowAccuracy (Vector3 v) {
            short sx = (short)v.X;
            short sy = (short)v.Y;
            short sz = (short)v.Z;

            if (sx >= Common.minOffsetForCompactVectX && sx < Common.minOffsetForCompactVectX+(1<<Common.numBitsForCompactVectX)
                && sy >= Common.minOffsetForCompactVectY && sy < Common.minOffsetForCompactVectY+(1<<Common.numBitsForCompactVectY)
                && sz >= Common.minOffsetForCompactVectZ && sz < Common.minOffsetForCompactVectZ+(1<<Common.numBitsForCompactVectZ)) {
                writeBitUnsignedValue (1,1); // use compact
                writeBitUnsignedValue ((ushort)(sx - Common.minOffsetForCompactVectX), Common.numBitsForCompactVectX);
                writeBitUnsignedValue((ushort)(sy - Common.minOffsetForCompactVectY), Common.numBitsForCompactVectY);
                writeBitUnsignedValue((ushort)(sz - Common.minOffsetForCompactVectZ), Common.numBitsForCompactVectZ);
            } else {
                writeBitUnsignedValue (0,1);
                writeBitValue(sx, 16);
                writeBitValue(sy, 16);
                writeBitValue(sz, 16);
            }
        }

        /// <summary>
        /// Writes X and Y as one byte each, in 255ths of a full turn; Z is not written. Angles are
        /// first wrapped into 0..2π, so 3π becomes π and is written as 127, while -π/2 becomes 3π/2
        /// and is written as 191.
        /// </summary>
        public void writeLowAccuracyTiltYawAngleBits (Vector3 angle) {
            int temp;

            // clamp angles
            Vector3 angle1 = angle;
            while (angle1.X > MathHelper.TwoPi) {
                angle1.X = angle1.X - MathHelper.TwoPi;
            }
            while (angle1.X < 0) {
                angle1.X = angle1.X + MathHelper.TwoPi;
            }
            while (angle1.Y > MathHelper.TwoPi) {
                angle1.Y = angle1.Y - MathHelper.TwoPi;
            }
            while (angle1.Y < 0) {
                angle1.Y = angle1.Y + MathHelper.TwoPi;
            }

            // angle 1 is standard rotation
            temp = (int)((angle1.X * 255 / MathHelper.TwoPi));
            // An angle of exactly 2π is left unwrapped, because the loop tests with >, and it maps
            // to 255, which still fits the byte.
            if (temp < 0) temp = 0;
            writeBitUnsignedValue((byte)(temp & 0xff), 8);

            // angle2 is tilt
            temp = (int)((angle1.Y * 255 / MathHelper.TwoPi));
            if (temp < 0) temp = 0;
            writeBitUnsignedValue((byte)(temp & 0xff), 8);
        }

        /// <summary>
        /// Normalises v, or substitutes Vector3.Up for a near-zero vector, then maps each component
        /// from -1..1 to 0..255 with clamping; Up gives 127, 255, 127.
        /// </summary>
        public void writeLowAccuracyNormalVectorBits (Vector3 v) {
            int sx;
            if (v.Length() < 0.0001f) {
                v = Vector3.Up;
            } else {
                v.Normalize();
            }
            sx = (int)((v.X + 1.0f) * 0.5f * 255);
            if (sx < 0) sx = 0;
            if (sx > 255) sx = 255;
            writeBitUnsignedValue((byte)sx, 8);

            sx = (int)((v.Y + 1.0f) * 0.5f * 255);
            if (sx < 0) sx = 0;
            if (sx > 255) sx = 255;
            writeBitUnsignedValue((byte)sx, 8);

            sx = (int)((v.Z + 1.0f) * 0.5f * 255);
            if (sx < 0) sx = 0;
            if (sx > 255) sx = 255;
            writeBitUnsignedValue((byte)sx, 8);
        }

        /// <summary>
        /// Writes X and Y as 16-bit signed values in 32767ths of π, clamped to the 16-bit range; Z
        /// is not written. π/2 gives 16383.
        /// </summary>
        public void writeTiltYawAngleBits (Vector3 angle) {
            int temp;

            // clamp angles
            Vector3 angle1 = angle;

            // Common.normalizeAngles runs before scaling, so the range of the values reaching the
            // clamp is whatever that method produces.
            Common.normalizeAngles(ref angle1);

            // angle 1 is standard rotation
            temp = (int)((angle1.X * 32767 / MathHelper.Pi));
            if (temp < -32768) temp = -32768;
            if (temp > 32767) temp = 32767;
            writeBitValue(temp, 16);

            // angle2 is tilt
            temp = (int)((angle1.Y * 32767 / MathHelper.Pi));
            if (temp < -32768) temp = -32768;
            if (temp > 32767) temp = 32767;
            writeBitValue(temp, 16);
        }

        /// <summary>
        /// Encodes six vectors, each halved, truncated and clamped to ±127 so it fits 8 signed
        /// bits. Each axis is written on its own. If all six values are zero, the axis is a single
        /// 1 bit. Otherwise comes a 0 bit, the first value in 8 bits, then a 1 bit if all six are
        /// equal. If not, five entries follow, each either a 1 bit for the same value as before or
        /// a 0 bit and the new value in 8 bits.
        /// </summary>
        public void writeCompactVect6VarBits (Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, Vector3 v5, Vector3 v6) {
            // The work arrays are fields shared by every call on this Writer, and each call
            // overwrites them. Halving then truncating maps 9.8 to 4, and 300 to 150, which is
            // clamped to 127.
            writeCompactVect6Var2_sx1[0] = (short)(v1.X * 0.5f);
            writeCompactVect6Var2_sy1[0] = (short)(v1.Y * 0.5f);
            writeCompactVect6Var2_sz1[0] = (short)(v1.Z * 0.5f);
            writeCompactVect6Var2_sx1[1] = (short)(v2.X * 0.5f);
            writeCompactVect6Var2_sy1[1] = (short)(v2.Y * 0.5f);
            writeCompactVect6Var2_sz1[1] = (short)(v2.Z * 0.5f);
            writeCompactVect6Var2_sx1[2] = (short)(v3.X * 0.5f);
            writeCompactVect6Var2_sy1[2] = (short)(v3.Y * 0.5f);
            writeCompactVect6Var2_sz1[2] = (short)(v3.Z * 0.5f);
            writeCompactVect6Var2_sx1[3] = (short)(v4.X * 0.5f);
            writeCompactVect6Var2_sy1[3] = (short)(v4.Y * 0.5f);
            writeCompactVect6Var2_sz1[3] = (short)(v4.Z * 0.5f);
            writeCompactVect6Var2_sx1[4] = (short)(v5.X * 0.5f);
            writeCompactVect6Var2_sy1[4] = (short)(v5.Y * 0.5f);
            writeCompactVect6Var2_sz1[4] = (short)(v5.Z * 0.5f);
            writeCompactVect6Var2_sx1[5] = (short)(v6.X * 0.5f);
            writeCompactVect6Var2_sy1[5] = (short)(v6.Y * 0.5f);
            writeCompactVect6Var2_sz1[5] = (short)(v6.Z * 0.5f);

            short maxVal = 127;
            short minVal = (short)-maxVal;
            for (int i=0; i<6; i++) {
                if (writeCompactVect6Var2_sx1[i] > maxVal) writeCompactVect6Var2_sx1[i] = maxVal;
                if (writeCompactVect6Var2_sx1[i] < minVal) writeCompactVect6Var2_sx1[i] = minVal;
                if (writeCompactVect6Var2_sy1[i] > maxVal) writeCompactVect6Var2_sy1[i] = maxVal;
                if (writeCompactVect6Var2_sy1[i] < minVal) writeCompactVect6Var2_sy1[i] = minVal;
                if (writeCompactVect6Var2_sz1[i] > maxVal) writeCompactVect6Var2_sz1[i] = maxVal;
                if (writeCompactVect6Var2_sz1[i] < minVal) writeCompactVect6Var2_sz1[i] = minVal;
            }

            // Only whether each maximum step is zero is used below, as the all-equal test for that
            // axis.
            int maxDiffSx = 0;
            int maxDiffSy = 0;
            int maxDiffSz = 0;

            int sxDiff = 0;
            int syDiff = 0;
            int szDiff = 0;

            for (int i=0; i<5; i++) {
                sxDiff = Math.Abs(writeCompactVect6Var2_sx1[i+1] - writeCompactVect6Var2_sx1[i]);
                if (maxDiffSx < sxDiff) maxDiffSx = sxDiff;
                syDiff = Math.Abs(writeCompactVect6Var2_sy1[i+1] - writeCompactVect6Var2_sy1[i]);
                if (maxDiffSy < syDiff) maxDiffSy = syDiff;
                szDiff = Math.Abs(writeCompactVect6Var2_sz1[i+1] - writeCompactVect6Var2_sz1[i]);
                if (maxDiffSz < szDiff) maxDiffSz = szDiff;
            }


            // X DATA

            if (writeCompactVect6Var2_sx1[0] == 0 && writeCompactVect6Var2_sx1[1] == 0 && writeCompactVect6Var2_sx1[2] == 0
                && writeCompactVect6Var2_sx1[3] == 0 && writeCompactVect6Var2_sx1[4] == 0 && writeCompactVect6Var2_sx1[5] == 0) {
                // All six X values are zero, so this single bit is the whole X record.
                writeBitUnsignedValue(1,1);

            }  else {
                writeBitUnsignedValue(0,1);

                writeBitValue(writeCompactVect6Var2_sx1[0], 8);

                // x diff
                if (maxDiffSx == 0) {
                    writeBitUnsignedValue (1,1);
                } else {
                    writeBitUnsignedValue (0,1);

                    // For X values 3, 3, 5, 5, 5, 7 the record is 0, then 3 in 8 bits, then 0,
                    // followed by 1, 0 with 5, 1, 1, 0 with 7.
                    for (int i=0; i<5; i++) {
                        if (writeCompactVect6Var2_sx1[i+1] == writeCompactVect6Var2_sx1[i]) {
                            writeBitUnsignedValue (1,1);
                        } else {
                            writeBitUnsignedValue (0,1);
                            // Each value is written whole, not as its difference from the previous
                            // one.
                            writeBitValue(writeCompactVect6Var2_sx1[i+1], 8);
                        }
                    }
                }
            }

            // Y DATA

            if (writeCompactVect6Var2_sy1[0] == 0 && writeCompactVect6Var2_sy1[1] == 0 && writeCompactVect6Var2_sy1[2] == 0
                && writeCompactVect6Var2_sy1[3] == 0 && writeCompactVect6Var2_sy1[4] == 0 && writeCompactVect6Var2_sy1[5] == 0) {
                writeBitUnsignedValue(1,1);

            }  else {
                writeBitUnsignedValue(0,1);

                writeBitValue(writeCompactVect6Var2_sy1[0], 8);

                // y diff
                if (maxDiffSy == 0) {
                    writeBitUnsignedValue (1,1);
                } else {
                    writeBitUnsignedValue (0,1);

                    for (int i=0; i<5; i++) {
                        if (writeCompactVect6Var2_sy1[i+1] == writeCompactVect6Var2_sy1[i]) {
                            writeBitUnsignedValue (1,1);
                        } else {
                            writeBitUnsignedValue (0,1);
                            writeBitValue(writeCompactVect6Var2_sy1[i+1], 8);
                        }
                    }
                }
            }

            // Z DATA

            if (writeCompactVect6Var2_sz1[0] == 0 && writeCompactVect6Var2_sz1[1] == 0 && writeCompactVect6Var2_sz1[2] == 0
                && writeCompactVect6Var2_sz1[3] == 0 && writeCompactVect6Var2_sz1[4] == 0 && writeCompactVect6Var2_sz1[5] == 0) {
                writeBitUnsignedValue(1,1);

            }  else {
                writeBitUnsignedValue(0,1);

                writeBitValue(writeCompactVect6Var2_sz1[0], 8);

                // z diff
                if (maxDiffSz == 0) {
                    writeBitUnsignedValue (1,1);
                } else {
                    writeBitUnsignedValue (0,1);

                    for (int i=0; i<5; i++) {
                        if (writeCompactVect6Var2_sz1[i+1] == writeCompactVect6Var2_sz1[i]) {
                            writeBitUnsignedValue (1,1);
                        } else {
                            writeBitUnsignedValue (0,1);
                            writeBitValue(writeCompactVect6Var2_sz1[i+1], 8);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the bytes up to getPosition; bits still pending in the accumulator are left
        /// out until finishWriteBits has run.
        /// </summary>
        public void CopyTo (Stream s) {
            s.Write(getBytes(), 0, getPosition());
        }

        /// <summary>
        /// These bytes go straight into the target's stream, ahead of any bits still pending in the
        /// target's accumulator.
        /// </summary>
        public void AppendToWriter (Writer w) {
            w.binaryWriter.Write(getBytes(), 0, getPosition());
        }


        /// <summary>
        /// Embeds this writer's output in w's bit stream: 8 bits of byte count, 3 bits of
        /// pending-bit count, every written byte, and then the pending bits themselves, so the
        /// partial byte need not be flushed first.
        /// </summary>
        public void WriteBitsToWriter (Writer w) {
            byte[] ourBytes = getBytes();

            // The cast keeps only the low 8 bits of the position, so a count of 300 is recorded as
            // 44.
            w.writeBitUnsignedValue ((byte)getPosition(), 8);
            w.writeBitUnsignedValue ((byte)(writeBitsBitOffset), 3);
            for (int i=0; i<getPosition(); i++) {
                w.writeBitUnsignedValue (ourBytes[i], 8);
            }
            if (writeBitsBitOffset > 0)  {
                w.writeBitUnsignedValue ((ushort)(writeBitsData & ((1 << writeBitsBitOffset)-1)), writeBitsBitOffset); // write the last few bits
            }

        }


        //=====
        // writing data
        //===

        private bool isWritingBits = false;
        /// <summary>
        /// Counts the bytes flushed by the bit methods since beginWriteBits.
        /// </summary>
        private int writeBitsBytesWritten;
        /// <summary>
        /// Bit accumulator; between calls, only its lowest writeBitsBitOffset bits hold pending
        /// data.
        /// </summary>
        private long writeBitsData;
        /// <summary>
        /// Number of pending bits, 0..7 between calls; WriteBitsToWriter reads it to copy the
        /// partial byte.
        /// </summary>
        public int writeBitsBitOffset;

        BinaryWriter binaryWriter;
        MemoryStream outputStream;


        // these are arrays to reduce memory allocations
        short[] writeCompactVect6Var2_sx1 = new short[6];
        short[] writeCompactVect6Var2_sy1 = new short[6];
        short[] writeCompactVect6Var2_sz1 = new short[6];

        byte[] writeCompactVect6Var2_sx2 = new byte[6];
        byte[] writeCompactVect6Var2_sy2 = new byte[6];
        byte[] writeCompactVect6Var2_sz2 = new byte[6];
    }
}
