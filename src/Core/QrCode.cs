/*
 * Encodes a string as a QR symbol of versions 1 to 10 in byte mode, and can also draw it as a
 * bitmap. Encode picks the smallest version whose capacity row in EcTable fits the UTF-8 bytes,
 * builds the padded codeword stream and splits it into blocks. It appends Reed-Solomon check bytes
 * computed with the GF(256) tables that the static constructor fills, then interleaves the blocks.
 * It lays out the fixed patterns, marks every reserved cell in a parallel used grid, snakes the
 * data bits into the free cells, and tries all eight masks, keeping the one with the lowest
 * Penalty. The internal Debug members and BuildUsed expose the same pieces for inspection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace ChanAlert.Core
{
    /// <summary>
    /// 轻量 QR Code（Byte模式 / 版本1-10 / ECL=L/M/Q/H）生成器。
    /// 纯 .NET Framework 实现，无外部依赖。
    /// </summary>
    public static class QrCode
    {
        // ---------- 容量表：ECC 等级 L=0, M=1, Q=2, H=3 ----------
        // [version, ecLevel, numEcBlocks1, dataCodewordsPerBlock1, numEcBlocks2, dataCodewordsPerBlock2, ecCodewordsPerBlock]
        private static readonly int[][] EcTable = new int[][]
        {
            // V1
            new int[]{1, 0, 1, 19, 0, 0, 7},
            new int[]{1, 1, 1, 16, 0, 0, 10},
            new int[]{1, 2, 1, 13, 0, 0, 13},
            new int[]{1, 3, 1, 9, 0, 0, 17},
            // V2
            new int[]{2, 0, 1, 34, 0, 0, 10},
            new int[]{2, 1, 1, 28, 0, 0, 16},
            new int[]{2, 2, 1, 22, 0, 0, 22},
            new int[]{2, 3, 1, 16, 0, 0, 28},
            // V3
            new int[]{3, 0, 1, 55, 0, 0, 15},
            new int[]{3, 1, 1, 44, 0, 0, 26},
            new int[]{3, 2, 2, 17, 0, 0, 18},
            new int[]{3, 3, 2, 13, 0, 0, 22},
            // V4
            new int[]{4, 0, 1, 80, 0, 0, 20},
            new int[]{4, 1, 2, 32, 0, 0, 18},
            new int[]{4, 2, 2, 24, 0, 0, 26},
            new int[]{4, 3, 4, 9, 0, 0, 16},
            // V5
            new int[]{5, 0, 1, 108, 0, 0, 26},
            new int[]{5, 1, 2, 43, 0, 0, 24},
            new int[]{5, 2, 2, 15, 2, 16, 18},
            new int[]{5, 3, 2, 11, 2, 12, 22},
            // V6
            new int[]{6, 0, 2, 68, 0, 0, 18},
            new int[]{6, 1, 4, 27, 0, 0, 16},
            new int[]{6, 2, 4, 19, 0, 0, 24},
            new int[]{6, 3, 4, 15, 0, 0, 28},
            // V7
            new int[]{7, 0, 2, 78, 0, 0, 20},
            new int[]{7, 1, 4, 31, 0, 0, 18},
            new int[]{7, 2, 2, 14, 4, 15, 18},
            new int[]{7, 3, 4, 13, 1, 14, 26},
            // V8
            new int[]{8, 0, 2, 97, 0, 0, 24},
            new int[]{8, 1, 2, 38, 2, 39, 22},
            new int[]{8, 2, 4, 18, 2, 19, 22},
            new int[]{8, 3, 4, 14, 2, 15, 26},
            // V9
            new int[]{9, 0, 2, 116, 0, 0, 30},
            new int[]{9, 1, 3, 36, 2, 37, 22},
            new int[]{9, 2, 4, 16, 4, 17, 20},
            new int[]{9, 3, 4, 12, 4, 13, 24},
            // V10
            new int[]{10, 0, 2, 68, 2, 69, 18},
            new int[]{10, 1, 4, 43, 1, 44, 26},
            new int[]{10, 2, 6, 19, 2, 20, 24},
            new int[]{10, 3, 6, 15, 2, 16, 28},
        };

        // 对齐图案坐标
        private static readonly int[][] AlignPos = new int[][]
        {
            new int[0],
            new int[]{6,18},
            new int[]{6,22},
            new int[]{6,26},
            new int[]{6,30},
            new int[]{6,34},
            new int[]{6,22,38},
            new int[]{6,24,42},
            new int[]{6,26,46},
            new int[]{6,28,50},
        };

        // 版本信息（版本 7 起）
        private static readonly int[] VerInfo = new int[]
        {
            0, 0, 0, 0, 0, 0,
            0x7C94,
            0x85BC,
            0x9A99,
            0xA4D3,
        };
        // 公开辅助：ECC 等级字母 -> 索引(L=0,M=1,Q=2,H=3)
        public static int EcIndex(char c)
        {
            // Only L, Q and H are matched, in either case. Any other character, including 'M' or
            // an invalid letter, falls through to index 1, so Encode uses level M for unknown
            // input.
            if (c == 'L' || c == 'l') return 0;
            if (c == 'Q' || c == 'q') return 2;
            if (c == 'H' || c == 'h') return 3;
            return 1;
        }

        // ---------- GF256 ----------
        private static readonly byte[] GfExp = new byte[512];
        /// <summary>
        /// The constructor fills GfLog only for nonzero bytes. GfMul checks for zero operands
        /// before it looks anything up in this table.
        /// </summary>
        private static readonly byte[] GfLog = new byte[256];
        /// <summary>
        /// Fills the tables by repeatedly doubling 1 in GF(256): each left shift multiplies by 2,
        /// and a carry past 255 is folded back with XOR 0x11d. This makes x visit all 255 nonzero
        /// bytes, so GfExp[i] = 2^i and GfLog is its inverse. Example: 2^7 = 128, and 2^8 = 256 ^
        /// 0x11d = 0x1d.
        /// </summary>
        static QrCode()
        {
            int x = 1;
            for (int i = 0; i < 255; i++)
            {
                GfExp[i] = (byte)x;
                GfLog[x] = (byte)i;
                x <<= 1;
                if (x >= 256) x ^= 0x11d;
            }
            // The exponent table is repeated out to 512 entries so that GfMul can index GfLog[a] +
            // GfLog[b] directly, at most 254 + 254 = 508, without reducing modulo 255.
            for (int i = 255; i < 512; i++) GfExp[i] = GfExp[i - 255];
        }

        private static byte GfMul(byte a, byte b)
        {
            // Zero has no logarithm, so any product with zero is returned before the table lookup.
            if (a == 0 || b == 0) return 0;
            return GfExp[GfLog[a] + GfLog[b]];
        }

        // ---------- RS 纠错 ----------
        private static byte[] RsEncode(byte[] data, int ecLen)
        {
            // Computes the remainder of data·x^ecLen divided by the generator, in shift-register
            // style. Each input byte is XORed with the leading remainder byte, the remainder
            // shifts left by one, and the feedback byte times the generator's lower coefficients
            // is XORed in. gen[0] is the leading coefficient 1, which is why gen[i + 1] is used.
            // The result holds ecLen check bytes, most significant first.
            byte[] gen = BuildGen(ecLen);
            byte[] rem = new byte[ecLen];
            foreach (byte b in data)
            {
                byte f = (byte)(b ^ rem[0]);
                for (int i = 0; i < ecLen - 1; i++) rem[i] = rem[i + 1];
                rem[ecLen - 1] = 0;
                if (f != 0)
                {
                    for (int i = 0; i < ecLen; i++) rem[i] ^= GfMul(gen[i + 1], f);
                }
            }
            return rem;
        }

        // ---------- 编码 ----------
        /// <summary>
        /// 编码文本为 Byte 模式 QR。ecLevel: 'L','M','Q','H'。
        /// 返回 null 表示容量不足或无合适版本。
        /// </summary>
        public static bool[][] Encode(string text, char ecLevel)
        {
            // Null or empty text returns null, the same result as text too long for version 10.
            if (string.IsNullOrEmpty(text)) return null;
            byte[] data = Encoding.UTF8.GetBytes(text);
            int ecl = EcIndex(ecLevel);

            // 选版本
            int version = -1;
            int[] blocks = null;
            // Versions are tried from 1 upward, so the smallest one that fits wins. Capacity
            // counts data codewords only: count1·size1 + count2·size2 from the table row. The need
            // is a 4-bit mode indicator, a count field of 8 bits up to version 9 or 16 bits at
            // version 10, and 8 bits per byte. Example: "Hello" at level M needs 4 + 8 + 40 = 52
            // bits, and version 1 M offers 16 codewords = 128 bits, so version 1 is chosen.
            for (int v = 1; v <= 10; v++)
            {
                int[] row = FindEc(v, ecl);
                if (row == null) continue;
                int totalCw = row[2] * row[3] + row[4] * row[5];
                int capBits = totalCw * 8;
                int neededBits = 4 + (v <= 9 ? 8 : 16) + data.Length * 8;
                if (neededBits <= capBits) { version = v; blocks = row; break; }
            }
            if (version < 0) return null;

            // 数据码字
            List<bool> bits = new List<bool>();
            // The length field counts UTF-8 bytes, not characters. Its width must match the one
            // used in the capacity check above.
            AppendBits(bits, 0b0100, 4); // Byte mode
            AppendBits(bits, data.Length, version <= 9 ? 8 : 16);
            foreach (byte b in data) AppendBits(bits, b, 8);

            int totalDataCw = blocks[2] * blocks[3] + blocks[4] * blocks[5];
            // Next come up to four zero terminator bits, added only while room remains, then zeros
            // up to a byte boundary, then pad bytes alternating 0xEC and 0x11 until capBit is
            // reached exactly. For "Hello": 52 + 4 = 56 bits is already byte-aligned, so 9 pad
            // bytes bring it to 128.
            int capBit = totalDataCw * 8;

            // 终止符
            for (int i = 0; i < 4 && bits.Count < capBit; i++) bits.Add(false);
            while (bits.Count % 8 != 0) bits.Add(false);
            bool pad = true;
            while (bits.Count < capBit)
            {
                AppendBits(bits, pad ? 0xEC : 0x11, 8);
                pad = !pad;
            }

            byte[] dataCw = new byte[totalDataCw];
            // Packs the bits MSB-first: bit i goes to byte i >> 3 at bit position 7 - (i & 7), so
            // the first bit appended becomes the top bit of byte 0.
            for (int i = 0; i < capBit; i++) if (bits[i]) dataCw[i >> 3] |= (byte)(1 << (7 - (i & 7)));

            // 分块
            byte[][] dataBlocks = SplitBlocks(dataCw, blocks);
            // Each block gets its own blocks[6] check bytes, computed from that block's data
            // alone.
            byte[][] ecBlocks = new byte[dataBlocks.Length][];
            for (int i = 0; i < dataBlocks.Length; i++)
                ecBlocks[i] = RsEncode(dataBlocks[i], blocks[6]);

            // 交织
            int maxData = 0, maxEc = 0;
            foreach (var b in dataBlocks) if (b.Length > maxData) maxData = b.Length;
            foreach (var b in ecBlocks) if (b.Length > maxEc) maxEc = b.Length;
            List<byte> inter = new List<byte>();
            // Takes codeword c from every block in turn, data first and then check bytes. A block
            // from the shorter group is skipped once c passes its length. Example: version 5 level
            // Q has two blocks of 15 and two of 16, so the last data column takes bytes only from
            // the final two blocks.
            for (int c = 0; c < maxData; c++)
                foreach (var b in dataBlocks) if (c < b.Length) inter.Add(b[c]);
            for (int c = 0; c < maxEc; c++)
                foreach (var b in ecBlocks) if (c < b.Length) inter.Add(b[c]);

            byte[] cwOut = inter.ToArray();

            // 构造网格
            int size = 17 + version * 4;
            // module holds the colors, and used marks every function-pattern or reserved cell.
            // Data placement and ApplyMask skip flagged cells, so every reservation must be made
            // before data is placed.
            var module = new bool[size][];
            var used = new bool[size][];
            for (int y = 0; y < size; y++) { module[y] = new bool[size]; used[y] = new bool[size]; }

            // Finders go in every corner except bottom-right. PlaceFinder also claims the one-cell
            // separator ring where it falls inside the grid.
            PlaceFinder(module, used, 0, 0, size);
            PlaceFinder(module, used, size - 7, 0, size);
            PlaceFinder(module, used, 0, size - 7, size);

            // Timing patterns run along row 6 and column 6 between the separators, dark on even
            // indices.
            for (int i = 8; i < size - 8; i++)
            {
                module[6][i] = (i % 2 == 0); used[6][i] = true;
                module[i][6] = (i % 2 == 0); used[i][6] = true;
            }

            // AlignPos is indexed by version - 1; version 1 lists no centres. Every pair of listed
            // coordinates is a centre, except the three that would overlap finders. Example:
            // version 7 lists 6, 22, 38, giving nine pairs; (6,6), (6,38) and (38,6) are skipped,
            // so six patterns are drawn.
            int[] pos = AlignPos[version - 1];
            int last = pos.Length - 1;
            foreach (int r in pos)
                foreach (int c in pos)
                    if (!((r == pos[0] && c == pos[0]) || (r == pos[0] && c == pos[last]) || (r == pos[last] && c == pos[0])))
                        PlaceAlign(module, used, r, c, size);

            // This is the fixed dark module beside the bottom-left finder; WriteFormat sets it
            // again on every mask trial.
            module[size - 8][8] = true; used[size - 8][8] = true;
            // Format cells, and version cells from version 7 up, are only reserved here. Their
            // values are written separately for each mask trial.
            ReserveFormat(used, size);
            if (version >= 7) ReserveVersion(used, size);

            // 数据载入
            int k = 0;
            bool dir = true;
            // Data fills two-column strips from the right edge leftward, alternating upward and
            // downward, with the right column visited before the left. Column 6 holds the vertical
            // timing pattern, so when x reaches 6 the strip shifts to columns 5 and 4. Reserved
            // cells are skipped without using up a bit, and cells left over after the codewords
            // run out are set light.
            for (int x = size - 1; x > 0; x -= 2)
            {
                if (x == 6) x--;
                for (int i = 0; i < size; i++)
                {
                    // dir true means bottom to top, so the first strip runs upward from the
                    // bottom-right corner.
                    int row = dir ? size - 1 - i : i;
                    for (int col = 0; col < 2; col++)
                    {
                        int cx = x - col;
                        if (used[row][cx]) continue;
                        bool bit = (k < cwOut.Length * 8)
                            ? ((cwOut[k >> 3] >> (7 - (k & 7))) & 1) == 1 : false;
                        k++;
                        module[row][cx] = bit;
                    }
                }
                dir = !dir;
            }

            // 选掩膜并写入
            int bestPen = int.MaxValue;
            bool[][] best = null;
            // Each mask is applied to its own copy. Format and version bits are written before
            // scoring, so they count toward the penalty. Only a strictly lower penalty replaces
            // the best, so ties keep the lower mask number.
            for (int m = 0; m < 8; m++)
            {
                var trial = Clone(module, size);
                ApplyMask(trial, used, size, m);
                WriteFormat(trial, size, ecl, m);
                if (version >= 7) WriteVersion(trial, size, version);
                int pen = Penalty(trial, size);
                if (pen < bestPen) { bestPen = pen; best = trial; }
            }
            return best;
        }

        /// <summary>
        /// Searches the table linearly by version and level index. It returns null when no row
        /// matches, which Encode treats as a version to skip.
        /// </summary>
        private static int[] FindEc(int v, int ecl)
        {
            foreach (var r in EcTable)
                if (r[0] == v && r[1] == ecl) return r;
            return null;
        }

        /// <summary>
        /// Appends the low len bits of val, most significant first; any higher bits of val are
        /// ignored.
        /// </summary>
        private static void AppendBits(List<bool> b, int val, int len)
        {
            for (int i = len - 1; i >= 0; i--) b.Add(((val >> i) & 1) == 1);
        }

        /// <summary>
        /// Cuts the stream in order: ec[2] blocks of ec[3] bytes, then ec[4] blocks of ec[5] bytes.
        /// Encode sizes cw to exactly that total, so pos ends at the array's end.
        /// </summary>
        private static byte[][] SplitBlocks(byte[] cw, int[] ec)
        {
            List<byte[]> list = new List<byte[]>();
            int pos = 0;
            // group1
            for (int i = 0; i < ec[2]; i++)
            {
                var b = new byte[ec[3]];
                Array.Copy(cw, pos, b, 0, ec[3]); pos += ec[3];
                list.Add(b);
            }
            for (int i = 0; i < ec[4]; i++)
            {
                var b = new byte[ec[5]];
                Array.Copy(cw, pos, b, 0, ec[5]); pos += ec[5];
                list.Add(b);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Draws a 7×7 finder with its top-left cell at (r, c), plus a light border from offset -1
        /// to 7. Border cells that fall outside the grid are skipped. The outer ring and the 3×3
        /// centre are dark.
        /// </summary>
        private static void PlaceFinder(bool[][] m, bool[][] used, int r, int c, int size)
        {
            for (int dr = -1; dr <= 7; dr++)
                for (int dc = -1; dc <= 7; dc++)
                {
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= size || cc >= size) continue;
                    bool dark = (dr >= 0 && dr <= 6 && (dc == 0 || dc == 6))
                             || (dc >= 0 && dc <= 6 && (dr == 0 || dr == 6))
                             || (dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4);
                    m[rr][cc] = dark; used[rr][cc] = true;
                }
        }

        /// <summary>
        /// Draws a 5×5 alignment pattern centred at (r, c): cells at Chebyshev distance 0 and 2 are
        /// dark, and distance 1 is light.
        /// </summary>
        private static void PlaceAlign(bool[][] m, bool[][] used, int r, int c, int size)
        {
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                {
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= size || cc >= size) continue;
                    bool dark = Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1;
                    m[rr][cc] = dark; used[rr][cc] = true;
                }
        }

        /// <summary>
        /// Reserves row 8 and column 8 up to index 8 around the top-left finder, plus the last
        /// eight cells of row 8 and of column 8.
        /// </summary>
        private static void ReserveFormat(bool[][] used, int size)
        {
            for (int i = 0; i < 9; i++) { used[8][i] = true; used[i][8] = true; }
            for (int i = 0; i < 8; i++) { used[8][size - 1 - i] = true; used[size - 1 - i][8] = true; }
        }
        /// <summary>
        /// Reserves a 6×3 area at rows size-11 to size-9 and columns 0 to 5, and its transpose near
        /// the top-right corner.
        /// </summary>
        private static void ReserveVersion(bool[][] used, int size)
        {
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 3; j++)
                {
                    used[size - 11 + j][i] = true;
                    used[i][size - 11 + j] = true;
                }
        }

        /// <summary>
        /// Copies row by row, so mask trials never alter the unmasked layout held in module.
        /// </summary>
        private static bool[][] Clone(bool[][] m, int size)
        {
            var o = new bool[size][];
            for (int i = 0; i < size; i++) { o[i] = new bool[size]; Array.Copy(m[i], o[i], size); }
            return o;
        }

        /// <summary>
        /// Flips each unreserved cell where the mask condition holds, with y as the row and x as
        /// the column. Function patterns stay untouched because used is checked first.
        /// </summary>
        private static void ApplyMask(bool[][] m, bool[][] used, int size, int mask)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    if (used[y][x]) continue;
                    bool inv;
                    switch (mask)
                    {
                        case 0: inv = (y + x) % 2 == 0; break;
                        case 1: inv = y % 2 == 0; break;
                        case 2: inv = x % 3 == 0; break;
                        case 3: inv = (y + x) % 3 == 0; break;
                        case 4: inv = (y / 2 + x / 3) % 2 == 0; break;
                        case 5: inv = (y * x) % 2 + (y * x) % 3 == 0; break;
                        case 6: inv = ((y * x) % 2 + (y * x) % 3) % 2 == 0; break;
                        default: inv = ((y + x) % 2 + (y * x) % 3) % 2 == 0; break;
                    }
                    if (inv) m[y][x] = !m[y][x];
                }
        }

        // ---------- 格式信息（ECL, mask）写入 ----------
        internal static int FormatBits(int ecl, int mask)
        {
            // Builds the 15-bit format word. Two level bits (L=01, M=00, Q=11, H=10, in EcIndex
            // order) and three mask bits are followed by a 10-bit remainder from long division by
            // 0b10100110111, and the whole word is XORed with a fixed pattern. Example: level M
            // with mask 0 gives data 0 and remainder 0, so the result is the XOR pattern itself.
            int[] eclBits = new int[] { 0b01, 0b00, 0b11, 0b10 };
            int data = (eclBits[ecl] << 3) | mask;
            int rem = data << 10;
            for (int i = 14; i >= 10; i--)
                if (((rem >> i) & 1) == 1) rem ^= 0b10100110111 << (i - 10);
            return ((data << 10) | rem) ^ 0b101010000010010;
        }

        /// <summary>调试：返回格式信息位串。</summary>
        internal static int DebugFormat(int ecl, int mask)
        {
            return FormatBits(ecl, mask);
        }

        /// <summary>调试：返回 RS 校验码。</summary>
        internal static byte[] DebugRs(byte[] data, int ecLen)
        {
            return RsEncode(data, ecLen);
        }

        /// <summary>调试：计算乘积。</summary>
        internal static byte DebugMul(byte a, byte b)
        {
            return GfMul(a, b);
        }

        /// <summary>调试：返回 GF 指数。</summary>
        internal static byte DebugExp(int i)
        {
            return GfExp[i];
        }

        /// <summary>调试：解码格式信息取掩膜号。</summary>
        internal static int ReadMask(bool[][] m, int version)
        {
            // Reads the top-left copy of the format word from the same cells, in the same bit
            // order, that WriteFormat uses. It removes the XOR pattern and returns bits 10 to 12,
            // the mask number, without checking the remainder bits.
            int f = 0;
            for (int i = 0; i <= 5; i++) if (m[i][8]) f |= 1 << i;
            if (m[7][8]) f |= 1 << 6;
            if (m[8][8]) f |= 1 << 7;
            if (m[8][7]) f |= 1 << 8;
            for (int i = 9; i <= 14; i++) if (m[8][14 - i]) f |= 1 << i;
            int unmask = f ^ unchecked((int)0b101010000010010);
            // bits: [ecIdx(2)][mask(3)]
            return (unmask >> 10) & 0b111;
        }

        /// <summary>调试：返回保留掩膜，内部使用。</summary>
        internal static bool[][] BuildUsed(int version)
        {
            // Builds a reservation grid for one version with the same helpers Encode uses. Timing
            // cells are only marked, and an alignment pattern is placed only where its centre cell
            // is not yet reserved.
            int size = 17 + version * 4;
            var m = new bool[size][];
            var used = new bool[size][];
            for (int y = 0; y < size; y++) { m[y] = new bool[size]; used[y] = new bool[size]; }
            PlaceFinder(m, used, 0, 0, size);
            PlaceFinder(m, used, size - 7, 0, size);
            PlaceFinder(m, used, 0, size - 7, size);
            for (int i = 8; i < size - 8; i++) { used[6][i] = true; used[i][6] = true; }
            int[] pos = AlignPos[version - 1];
            foreach (int r in pos) foreach (int c in pos) if (!used[r][c]) PlaceAlign(m, used, r, c, size);
            used[size - 8][8] = true;
            ReserveFormat(used, size);
            if (version >= 7) ReserveVersion(used, size);
            return used;
        }

        /// <summary>调试：输出生成多项式系数的对数，格式 "a0 a1 a2 ..."。</summary>
        internal static string DebugGen(int ecLen)
        {
            // Writes the logarithm of each generator coefficient, leading term first, and '-' for
            // a zero coefficient, which has no logarithm.
            byte[] g = BuildGen(ecLen);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i <= ecLen; i++)
            {
                if (i > 0) sb.Append(' ');
                if (g[i] == 0) sb.Append('-'); else sb.Append((int)GfLog[g[i]]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Multiplies out (x + α^0)(x + α^1)…(x + α^(ecLen-1)) with α = 2, since subtraction equals
        /// XOR in GF(256). g[0] is the highest-degree coefficient and stays 1; each step sets
        /// new[j] = g[j] + g[j-1]·α^i. Example: ecLen 1 gives {1, 1}, and ecLen 2 gives {1, 3, 2}.
        /// </summary>
        private static byte[] BuildGen(int ecLen)
        {
            // (x - s^0)(x - s^1)...(x - s^{n-1})
            byte[] g = new byte[ecLen + 1];
            g[0] = 1;
            for (int i = 0; i < ecLen; i++)
            {
                var prev = new byte[ecLen + 1];
                for (int j = 0; j <= i + 1; j++)
                {
                    byte c = j <= i ? g[j] : (byte)0;
                    byte h = j > 0 ? g[j - 1] : (byte)0;
                    prev[j] = (byte)(c ^ GfMul(h, GfExp[i]));
                }
                g = prev;
            }
            return g;
        }

        /// <summary>
        /// Writes the format word twice. In the first copy, bits 0 to 5 go down column 8, bits 6 to
        /// 8 around the corner at (7,8), (8,8) and (8,7), and bits 9 to 14 leftward along row 8. In
        /// the second copy, bits 0 to 7 fill the end of row 8 and bits 8 to 14 fill column 8 from
        /// row size-7 to the bottom. The dark module at (size-8, 8) is kept set.
        /// </summary>
        private static void WriteFormat(bool[][] m, int size, int ecl, int mask)
        {
            int bits = FormatBits(ecl, mask);
            for (int i = 0; i <= 5; i++) m[i][8] = ((bits >> i) & 1) == 1;
            m[7][8] = ((bits >> 6) & 1) == 1;
            m[8][8] = ((bits >> 7) & 1) == 1;
            m[8][7] = ((bits >> 8) & 1) == 1;
            for (int i = 9; i <= 14; i++) m[8][14 - i] = ((bits >> i) & 1) == 1;
            for (int i = 0; i <= 7; i++) m[8][size - 1 - i] = ((bits >> i) & 1) == 1;
            for (int i = 8; i <= 14; i++) m[size - 15 + i][8] = ((bits >> i) & 1) == 1;
            m[size - 8][8] = true;
        }

        /// <summary>
        /// Bit i of the 18-bit word goes to row size-11+i%3, column i/3 at the bottom left, and to
        /// the transposed cell at the top right. VerInfo is indexed by version - 1.
        /// </summary>
        private static void WriteVersion(bool[][] m, int size, int version)
        {
            int v = VerInfo[version - 1];
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((v >> i) & 1) == 1;
                int a = i / 3, b = i % 3;
                m[size - 11 + b][a] = bit;
                m[a][size - 11 + b] = bit;
            }
        }

        /// <summary>
        /// Scores a finished symbol, where lower is better. A run of five or more equal cells in a
        /// row or column adds its length minus 2, and each 2×2 single-color block adds 3, with
        /// overlapping blocks counted separately. The dark share adds 10 for each full 5 percent
        /// away from 50. Example: a run of 7 adds 5, and 62 percent dark adds (12 / 5)·10 = 20.
        /// </summary>
        private static int Penalty(bool[][] m, int size)
        {
            int p = 0;
            for (int y = 0; y < size; y++)
            {
                int run = 1;
                for (int x = 1; x < size; x++)
                    if (m[y][x] == m[y][x - 1]) { run++; }
                    else { if (run >= 5) p += (run - 2); run = 1; }
                // The run still open at the end of a line is scored here, because the else branch
                // fires only on a color change.
                if (run >= 5) p += (run - 2);
            }
            for (int x = 0; x < size; x++)
            {
                int run = 1;
                for (int y = 1; y < size; y++)
                    if (m[y][x] == m[y - 1][x]) { run++; }
                    else { if (run >= 5) p += (run - 2); run = 1; }
                if (run >= 5) p += (run - 2);
            }
            for (int y = 0; y < size - 1; y++)
                for (int x = 0; x < size - 1; x++)
                    if (m[y][x] == m[y][x + 1] && m[y][x] == m[y + 1][x] && m[y][x] == m[y + 1][x + 1])
                        p += 3;
            int dark = 0;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) if (m[y][x]) dark++;
            int pct = (dark * 100) / (size * size);
            p += (Math.Abs(pct - 50) / 5) * 10;
            return p;
        }

        // ---------- 渲染 ----------
        public static Bitmap Render(string text, char ecLevel, int module, int quiet)
        {
            // Returns null whenever Encode does. Each cell becomes module pixels, with quiet light
            // cells on every side: version 1 (21 cells) with quiet 4 and module 5 gives (21 + 8)·5
            // = 145 pixels square. The caller receives the Bitmap and has to dispose it.
            bool[][] m = Encode(text, ecLevel);
            if (m == null) return null;
            int size = m.Length;
            int total = (size + quiet * 2) * module;
            var bmp = new Bitmap(total, total);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                using (var brush = new SolidBrush(Color.Black))
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            if (m[y][x])
                                g.FillRectangle(brush, (x + quiet) * module, (y + quiet) * module, module, module);
            }
            return bmp;
        }
    }
}
