/*
 * Decompresses a bit-packed, Huffman-coded stream on demand. CopyStreamChunked pumps
 * InflateStream.Read into a destination in 80 KB steps. Read opens blocks through a BitReader,
 * then either copies raw bytes or decodes symbols with a table built from fixed or stream-supplied
 * code lengths. Every output byte also enters a SlidingWindow that back-references copy from, and
 * a copy cut short by a full caller buffer waits in copyLength for the next Read.
 */
using System;
using System.IO;

internal sealed class Inflater
{
    /// <summary>
    /// Read returns 0 only after the final block ends, so this loop copies all of the decoded
    /// output.
    /// </summary>
    public static void CopyStreamChunked(Stream source, Stream destination)
    {
        byte[] buffer = new byte[81920];
        Inflater.InflateStream inflater = new Inflater.InflateStream(source);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, read);
        }
    }
    /// <summary>
    /// State persists across Read calls, so one instance serves one source, read in order from its
    /// start.
    /// </summary>
    public sealed class InflateStream
    {
        private Inflater.BitReader reader;
        private HuffmanTable table;
        private bool lastBlock;
        private int storedRemaining;
        private long blockStart;
        private long position;
        private bool endOfStream;
        private int copyLength;
        private bool endOfBlock;
        private Inflater.SlidingWindow window = new Inflater.SlidingWindow(32769);
        /// <summary>
        /// -1 means no block is open, which makes Read fetch a header before decoding.
        /// </summary>
        private int blockType = -1;
        private int copyDistance = -1;
        public InflateStream(Stream source)
        {
            this.reader = new Inflater.BitReader(source);
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || this.endOfStream)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                // ReadBlockHeader returns false only after the block flagged last is done, which
                // ends the stream for good.
                while (this.blockType < 0 && !this.endOfStream)
                {
                    this.endOfStream = !this.ReadBlockHeader();
                }
                if (this.endOfStream)
                {
                    break;
                }
                int read = this.ReadBlockData(buffer, offset + total, count - total);
                // Zero bytes means the block is spent; clearing blockType makes the next pass read
                // the following header.
                if (read <= 0)
                {
                    this.blockType = -1;
                }
                else
                {
                    total += read;
                }
            }
            return total;
        }
        /// <summary>
        /// Reads a 1-bit last flag and a 4-bit type, then prepares the block: type 5 aligns to a
        /// byte and loads a raw length, type 14 uses the fixed DeflateTables.k, and type 9 reads
        /// its own code lengths.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (this.lastBlock)
            {
                return false;
            }
            this.blockStart = this.reader.position;
            this.lastBlock = this.reader.ReadBits(1) > 0;
            this.blockType = this.reader.ReadBits(4);
            if (this.blockType == 5)
            {
                // Raw data starts on a byte boundary, so the leftover bits of the current byte are
                // dropped before the 16-bit length is read.
                this.reader.AlignToByte();
                int length = this.reader.ReadBits(16) ^ 15825;
                this.storedRemaining = length;
                this.table = null;
                // Set so that ReadBlockData skips symbol decoding; the raw block ends when
                // storedRemaining reaches 0.
                this.endOfBlock = true;
            }
            else if (this.blockType == 14)
            {
                this.storedRemaining = 0;
                this.table = DeflateTables.k;
                this.endOfBlock = false;
            }
            else if (this.blockType == 9)
            {
                HuffmanCode[] literalCodes, distanceCodes;
                this.ReadDynamicTables(this.reader, out literalCodes, out distanceCodes);
                this.storedRemaining = 0;
                this.table = DeflateTables.lf(literalCodes, distanceCodes);
                this.endOfBlock = false;
            }
            this.position = this.reader.position;
            return true;
        }
        /// <summary>
        /// Returns the number of bytes written from offset; 0 tells Read that the block is
        /// finished.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (this.blockType == 5)
            {
                if (this.storedRemaining > 0)
                {
                    int chunk = Math.Min(count, this.storedRemaining);
                    this.reader.ReadRaw(buffer, offset, chunk);
                    // Raw bytes enter the window too, so later back-references can reach them.
                    this.window.Write(buffer, offset, chunk);
                    this.storedRemaining -= chunk;
                    offset += chunk;
                }
            }
            else if (!this.endOfBlock)
            {
                // Finishes a back-reference left pending by the previous call before decoding
                // anything new.
                if (this.copyLength > 0)
                {
                    this.CopyFromHistory(buffer, ref offset, ref count);
                }
                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(this.reader, this.table.a);
                        // Symbol 256 closes the block; the bytes produced so far are returned, and
                        // the next call returns 0 because endOfBlock stays true.
                        this.endOfBlock = (symbol == 256);
                        if (this.endOfBlock)
                        {
                            break;
                        }
                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            this.window.Put((byte)symbol);
                            --count;
                            continue;
                        }
                        if (symbol <= 285)
                        {
                            // Symbols 257 to 285 start a back-reference: the length comes from the
                            // symbol plus extra bits, then a distance is decoded from the second
                            // tree.
                            int length = DecodeLength(this.reader, symbol);
                            int distance = DecodeDistance(this.reader, this.table.d);
                            this.copyDistance = distance;
                            this.copyLength = length;
                            this.CopyFromHistory(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }
            this.position = this.reader.position;
            return offset - start;
        }
        /// <summary>
        /// Emits up to count bytes of the pending back-reference, updating offset, count and
        /// copyLength. When the distance is shorter than the length, only distance bytes exist yet,
        /// so they are repeated: distance 3 and length 7 over "xyz" copy xyz, xyz and then x,
        /// giving xyzxyzx.
        /// </summary>
        private void CopyFromHistory(byte[] buffer, ref int offset, ref int count)
        {
            int remaining = Math.Min(this.copyLength, count);
            byte[] history = this.window.ReadFromHistory(this.copyDistance, Math.Min(remaining, this.copyDistance));
            count -= remaining;
            this.copyLength -= remaining;
            while (remaining > history.Length)
            {
                Array.Copy(history, 0, buffer, offset, history.Length);
                offset += history.Length;
                remaining -= history.Length;
                this.window.Write(history, 0, history.Length);
            }
            Array.Copy(history, 0, buffer, offset, remaining);
            offset += remaining;
            this.window.Write(history, 0, remaining);
        }
        /// <summary>
        /// Discards up to count decoded bytes in 1024-byte steps; true means all were skipped,
        /// false means the stream ended first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }
        /// <summary>
        /// Walks the tree one bit at a time, taking b on a 1 bit and q on a 0 bit, until a node
        /// whose a is set returns its d.
        /// </summary>
        private static int DecodeSymbol(Inflater.BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.a)
            {
                node = (reader.ReadBits(1) > 0) ? node.b : node.q;
            }
            return node.d;
        }
        /// <summary>
        /// Adds extraBits raw bits to the baseLength that DeflateTables.li gives for the symbol.
        /// </summary>
        private static int DecodeLength(Inflater.BitReader reader, int symbol)
        {
            DeflateTables.li(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }
        private static int DecodeDistance(Inflater.BitReader reader, HuffmanNode tree)
        {
            int symbol = DecodeSymbol(reader, tree);
            int baseDistance = DeflateTables.o[symbol];
            int extraBits = DeflateTables.p[symbol];
            if (extraBits > 0)
            {
                int extra = reader.ReadBits(extraBits);
                return baseDistance + extra;
            }
            return baseDistance;
        }
        /// <summary>
        /// Fields of 5, 5 and 4 bits give 257 to 288 literal lengths, 1 to 32 distance lengths and
        /// 4 to 19 code-length lengths; the last are 3 bits each, placed at the slots
        /// DeflateTables.l lists, and slots that are not read stay 0.
        /// </summary>
        private void ReadDynamicTables(Inflater.BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = DeflateTables.l;
            int[] codeLengthLengths = new int[19];
            for (int i = 0; i < codeLengthCount; ++i)
            {
                codeLengthLengths[order[i]] = reader.ReadBits(3);
            }
            HuffmanNode codeLengthTree = DeflateTables.lg(DeflateTables.ld(codeLengthLengths));
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; ++i)
            {
                literalCodes[i].Value = lengths[i];
            }
            DeflateTables.le(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; ++i)
            {
                distanceCodes[i].Value = lengths[i + literalCount];
            }
            DeflateTables.le(distanceCodes);
        }
        /// <summary>
        /// Decodes count lengths: symbols 0 to 15 are literal lengths, 16 repeats the previous
        /// length 3 to 6 times, 17 gives 3 to 10 zeros, and 18 gives 11 to 138 zeros. Zeros are
        /// written by skipping, since a new array starts at 0; for example, 18 followed by the
        /// 7-bit value 5 skips 16 entries.
        /// </summary>
        private static int[] ReadCodeLengths(Inflater.BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;
            while (index < count)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; ++i)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                ++index;
            }
            return lengths;
        }
    }
    private sealed class BitReader
    {
        private uint buffer;
        private int bitOffset;
        private int bitCount;
        private Stream stream;
        internal long position;
        internal BitReader(Stream source)
        {
            stream = source;
        }
        /// <summary>
        /// Example: buffer 10110110 with bitOffset 2 and count 3 gives (10110110 &gt;&gt;&gt; 2)
        /// &amp; 111 = 101, which is 5. Only as many bytes as the read needs are loaded, so fewer
        /// than 8 unread bits remain afterwards.
        /// </summary>
        internal int ReadBits(int count)
        {
            this.position += count;
            for (int missing = count - (this.bitCount - this.bitOffset); missing > 0; missing -= 8)
            {
                // ReadByte yields -1 at the end of input, and the checked cast then throws
                // OverflowException instead of feeding ones into the buffer.
                this.buffer |= checked((uint)stream.ReadByte()) << this.bitCount;
                this.bitCount += 8;
            }
            int value = (int)this.buffer >>> this.bitOffset & (1 << count) - 1;
            this.bitOffset += count;
            if (this.bitCount == this.bitOffset)
            {
                this.bitCount = this.bitOffset = 0;
                this.buffer = 0u;
                return value;
            }
            if (this.bitOffset >= 8)
            {
                this.buffer >>= this.bitOffset;
                this.bitCount -= this.bitOffset;
                this.bitOffset = 0;
            }
            return value;
        }
        /// <summary>
        /// Drops the unread rest of the current byte while still counting it in position, so the
        /// next read starts on a byte boundary.
        /// </summary>
        internal void AlignToByte()
        {
            if (this.bitCount != this.bitOffset)
            {
                this.position += this.bitCount - this.bitOffset;
            }
            this.bitCount = this.bitOffset = 0;
            this.buffer = 0u;
        }
        /// <summary>
        /// Reads straight from the stream, past the bit buffer, so it fits only right after
        /// AlignToByte has emptied that buffer; position grows by 8 for each byte returned.
        /// </summary>
        internal void ReadRaw(byte[] target, int offset, int count)
        {
            int read = stream.Read(target, offset, count);
            this.position += read << 3;
        }
    }

    private sealed class SlidingWindow
    {
        private byte[] buffer;
        private int index;
        internal int size;
        internal long totalWritten;
        internal SlidingWindow(int windowSize)
        {
            this.size = windowSize;
            this.buffer = new byte[windowSize];
        }
        internal void Put(byte value)
        {
            this.buffer[this.index++] = value;
            if (this.index >= this.size)
            {
                this.index = 0;
            }
            this.totalWritten++;
        }
        /// <summary>
        /// A block at least as long as the ring keeps only its last size bytes; otherwise the block
        /// is split at the end of the array when it wraps. With size 10, index 8 and count 5, 2
        /// bytes go to slots 8 to 9 and 3 to slots 0 to 2, leaving index 3.
        /// </summary>
        internal void Write(byte[] data, int offset, int count)
        {
            this.totalWritten += count;
            if (count >= this.size)
            {
                Array.Copy(data, offset + count - this.size, this.buffer, 0, this.size);
                this.index = 0;
                return;
            }
            if (this.index + count > this.size)
            {
                int first = this.size - this.index;
                int second = this.index + count - this.size;
                Array.Copy(data, offset, this.buffer, this.index, first);
                Array.Copy(data, offset + first, this.buffer, 0, second);
                this.index = second;
                return;
            }
            Array.Copy(data, offset, this.buffer, this.index, count);
            this.index += count;
            if (this.index == this.size)
            {
                this.index = 0;
            }
        }
        /// <summary>
        /// Returns length bytes that start distance bytes back from index. With size 10, index 3,
        /// distance 5 and length 4, wrapped is 2, so slots 8 to 9 and then 0 to 1 are copied;
        /// callers keep length at most distance, so the copy never passes index.
        /// </summary>
        internal byte[] ReadFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];
            if (this.index >= distance)
            {
                Array.Copy(this.buffer, this.index - distance, result, 0, length);
            }
            else
            {
                int wrapped = distance - this.index;
                if (wrapped >= length)
                {
                    Array.Copy(this.buffer, this.size - wrapped, result, 0, length);
                }
                else
                {
                    Array.Copy(this.buffer, this.size - wrapped, result, 0, wrapped);
                    Array.Copy(this.buffer, 0, result, wrapped, length - wrapped);
                }
            }
            return result;
        }
    }
}
