/*
 * Reads a DBF table fully into memory, along with its .fpt file when it has memo fields. The
 * result holds the header values, the field descriptors and one DbfRecord per record, deleted ones
 * included. Before decoding, Open checks the header against the file size and the field lengths
 * against the record length. It then converts each field by its type letter in Value, turning
 * memos into byte arrays at that point, so records need nothing from the files afterward.
 * DbfRecord's accessors give typed views with defaults, and Live filters out deleted records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VfpDocs
{
// ============================================================================
//  A minimal reader of Visual FoxPro tables and their memo files.
//
//  Tables: the 32-byte header (version, date of the last change, record count,
//  header length, record length), the field descriptors from 32, the records
//  after the header of which the first byte is the deletion flag ('*' when
//  deleted), and one code page for the whole file, 1252. A memo field holds
//  the number of its block in the .fpt, as a 4-byte little-endian integer or
//  as a decimal in ASCII; the .fpt gives its block size at offset 6,
//  big-endian, and a memo block its length, big-endian at offset 4, and the
//  bytes after. The deletion flag byte counts toward the length of the record.
// ============================================================================
    public class DbfField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int Length { get; set; }
        public int Decimals { get; set; }
        public int Offset { get; set; }
    }

    public class DbfRecord
    {
        public bool Deleted { get; set; }
        /// <summary>
        /// Keys compare case-insensitively, so a field can be read with its name in any casing.
        /// </summary>
        public Dictionary<string, object> Values { get; set; }

        public DbfRecord() { Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns "" when the field is missing or holds no string, as with a numeric field.
        /// </summary>
        public string Text(string campo)
        {
            object v;
            return Values.TryGetValue(campo, out v) && v is string ? (string)v : "";
        }

        /// <summary>
        /// Returns an empty array when the field is missing or is not a memo, the same result as an
        /// empty memo.
        /// </summary>
        public byte[] Memo(string campo)
        {
            object v;
            return Values.TryGetValue(campo, out v) && v is byte[] ? (byte[])v : new byte[0];
        }

        public string MemoText(string campo) { return DbfTable.Cp1252.GetString(Memo(campo)); }

        /// <summary>
        /// Returns the stored value as it is: true, false or null for a logical field, a value of
        /// another type for other fields, and null when the field is missing.
        /// </summary>
        public object Logical(string campo)
        {
            object v;
            return Values.TryGetValue(campo, out v) ? v : null;
        }
    }

    public class DbfTable
    {
        public string Path { get; set; }
        public int Version { get; set; }
        public DateTime LastUpdate { get; set; }
        public int HeaderLength { get; set; }
        public int RecordLength { get; set; }
        public int BlockSize { get; set; }
        public List<DbfField> Fields { get; set; }
        public List<DbfRecord> Records { get; set; }
        /// <summary>
        /// Shared by all tables and records, and set once by the static constructor.
        /// </summary>
        public static Encoding Cp1252 { get; set; }

        static DbfTable()
        {
            // The code-page provider must be registered before GetEncoding(1252) can succeed on
            // .NET Core and later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp1252 = Encoding.GetEncoding(1252);
        }

        public DbfTable() { Fields = new List<DbfField>(); Records = new List<DbfRecord>(); }

        /// <summary>
        /// Builds a new list on each call; the flag comes from the first byte of each record.
        /// </summary>
        public List<DbfRecord> Live() { return Records.Where(r => !r.Deleted).ToList(); }

        public bool HasField(string nombre)
        { return Fields.Any(f => string.Equals(f.Name, nombre, StringComparison.OrdinalIgnoreCase)); }

        public static string MemoPath(string dbf) { return System.IO.Path.ChangeExtension(dbf, ".fpt"); }

        public static DbfTable Open(string dbf)
        {
            byte[] d = File.ReadAllBytes(dbf);
            DbfTable t = new DbfTable { Path = dbf };
            // A file under 33 bytes cannot hold the 32-byte header plus the byte at offset 32
            // where the descriptors start or end.
            if (d.Length < 33)
                throw new InvalidDataException("the file is too short for a DBF header (" + d.Length + " bytes)");
            t.Version = d[0];
            // The year byte counts from 1900; a month or day outside the calendar becomes
            // InvalidDataException.
            try { t.LastUpdate = new DateTime(1900 + d[1], d[2], d[3]); }
            catch (ArgumentOutOfRangeException) { throw new InvalidDataException("the header date is not a date"); }
            int registros = (int)BitConverter.ToUInt32(d, 4);
            t.HeaderLength = BitConverter.ToUInt16(d, 8);
            t.RecordLength = BitConverter.ToUInt16(d, 10);
            int p = 32;
            // Offsets start at 1 because byte 0 of each record is the deletion flag. For example,
            // fields of lengths 10 and 4 get offsets 1 and 11, and pos ends at 15, which must
            // equal RecordLength.
            int pos = 1;
            // Descriptors are 32 bytes each, from offset 32 up to a byte 13. The name takes up to
            // 11 bytes and ends at the first zero; the type letter is at 11, the length at 16 and
            // the decimals at 17.
            while (p < d.Length && d[p] != 13)
            {
                // A descriptor that would end past HeaderLength stops the read, so a missing end
                // byte is reported instead of records being read as fields.
                if (p + 32 > t.HeaderLength)
                    throw new InvalidDataException("the field descriptors run past the header length (" + t.HeaderLength + ")");
                DbfField f = new DbfField();
                int e = 0;
                while (e < 11 && d[p + e] != 0) e++;
                f.Name = Encoding.ASCII.GetString(d, p, e);
                f.Type = ((char)d[p + 11]).ToString();
                f.Length = d[p + 16];
                f.Decimals = d[p + 17];
                f.Offset = pos;
                pos += f.Length;
                t.Fields.Add(f);
                p += 32;
            }
            if (pos != t.RecordLength)
                throw new InvalidDataException("the fields add up to " + pos + " bytes and the header says records of " + t.RecordLength);
            // The product is computed as a long, so a large count times the record length cannot
            // overflow int before the comparison.
            if (t.HeaderLength + (long)registros * t.RecordLength > d.Length)
                throw new InvalidDataException("the header says " + registros + " records and the file is too short for them");

            byte[] memo = null;
            if (t.Fields.Any(x => x.Type == "M"))
            {
                string fpt = MemoPath(dbf);
                if (!File.Exists(fpt))
                    throw new InvalidDataException("the table has memo fields and there is no '" + System.IO.Path.GetFileName(fpt) + "' next to it");
                memo = File.ReadAllBytes(fpt);
                if (memo.Length < 8)
                    throw new InvalidDataException("the .fpt is too short for its header");
                // Only the two bytes at 6 and 7 are read, big-endian. Zero is rejected because
                // memo offsets are block numbers times this size.
                t.BlockSize = (memo[6] << 8) | memo[7];
                if (t.BlockSize == 0)
                    throw new InvalidDataException("the .fpt says its block size is 0");
            }

            for (int r = 0; r < registros; r++)
            {
                int desde = t.HeaderLength + r * t.RecordLength;
                // The flag is true only for '*' (byte 42); every field is decoded for deleted
                // records too.
                DbfRecord reg = new DbfRecord { Deleted = d[desde] == 42 };
                foreach (DbfField f in t.Fields) reg.Values[f.Name] = Value(d, desde + f.Offset, f, memo, t.BlockSize);
                t.Records.Add(reg);
            }
            return t;
        }

        /// <summary>
        /// Decodes one field starting at desde; unknown types come back as raw, untrimmed ASCII
        /// text.
        /// </summary>
        private static object Value(byte[] d, int desde, DbfField f, byte[] m, int bloque)
        {
            switch (f.Type)
            {
                case "C":
                    // Trailing spaces are padding and are trimmed; leading spaces stay.
                    return Cp1252.GetString(d, desde, f.Length).TrimEnd(' ');
                case "N":
                case "F":
                    string s = Encoding.ASCII.GetString(d, desde, f.Length).Trim();
                    decimal n;
                    // Blank or unparsable text gives null rather than zero, so an empty numeric
                    // stays distinguishable from zero.
                    return s.Length > 0 && decimal.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) ? (object)n : null;
                case "L":
                    // Any byte other than T, Y, F or N in either case, such as a space or '?',
                    // gives null.
                    char l = (char)d[desde];
                    if (l == 'T' || l == 't' || l == 'Y' || l == 'y') return true;
                    if (l == 'F' || l == 'f' || l == 'N' || l == 'n') return false;
                    return null;
                case "D":
                    // Always reads 8 bytes, whatever the field length; anything that is not a
                    // valid yyyyMMdd date, blank included, gives null.
                    string ds = Encoding.ASCII.GetString(d, desde, 8).Trim();
                    DateTime fecha;
                    return ds.Length == 8 && DateTime.TryParseExact(ds, "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha) ? (object)fecha : null;
                case "M":
                    long bloqueMemo;
                    // A 4-byte memo field holds a little-endian binary block number. Other lengths
                    // hold it as ASCII digits, and blank or unparsable digits count as block 0.
                    if (f.Length == 4)
                        bloqueMemo = BitConverter.ToUInt32(d, desde);
                    else
                    {
                        string ms = Encoding.ASCII.GetString(d, desde, f.Length).Trim();
                        if (ms.Length == 0 || !long.TryParse(ms, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out bloqueMemo)) bloqueMemo = 0;
                    }
                    // Block 0 means no memo and gives an empty array.
                    if (bloqueMemo == 0) return new byte[0];
                    // For example, block 3 with a block size of 64 starts at byte 192; the length
                    // is read big-endian from bytes 196 to 199, and the data starts at 200.
                    long a = bloqueMemo * bloque;
                    if (a + 8 > m.Length)
                        throw new InvalidDataException("the memo of '" + f.Name + "' points to block " + bloqueMemo + ", past the end of the .fpt");
                    long longitud = ((long)m[a + 4] << 24) | ((long)m[a + 5] << 16) | ((long)m[a + 6] << 8) | m[a + 7];
                    // Both bounds checks run before the copy, so a block or length past the end of
                    // the .fpt raises InvalidDataException instead of an index error.
                    if (a + 8 + longitud > m.Length)
                        throw new InvalidDataException("the memo of '" + f.Name + "' in block " + bloqueMemo + " says " + longitud + " bytes, past the end of the .fpt");
                    byte[] v = new byte[(int)longitud];
                    Array.Copy(m, (int)a + 8, v, 0, (int)longitud);
                    return v;
                default:
                    return Encoding.ASCII.GetString(d, desde, f.Length);
            }
        }
    }
}
