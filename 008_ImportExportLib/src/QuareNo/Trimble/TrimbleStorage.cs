/*
 * Reads and writes a card image held entirely in the Pcmcia byte array, with Index as a shared
 * cursor. The read and write helpers move Index forward and store every number big-endian. Getters
 * first set Index from a fixed offset or from an offset stored in the image, then read structures
 * in order. Setters append records at the free offset stored at byte 8, link the records by
 * offsets, and then move that free offset past what they wrote. Because setField resets the free
 * offset, it has to run before benchmarks, sections, hinges and grids are written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;

namespace ImportExportLib.QuareNo.Trimble
{
    public class TrimbleStorage
    {
        /// <summary>
        /// Fixed byte width of every stored name; readName and writeName always move the cursor by
        /// exactly this amount.
        /// </summary>
        public const int NAME_LENGTH = 32;

        /// <summary>
        /// The card header sits at the start of the image: byte 4 holds the field offset and byte 8
        /// holds the free offset (first_free).
        /// </summary>
        private readonly UInt32 CARD_START = 0x0;

		/// <summary>
		/// Starts an empty image of STORAGE_SIZE zero bytes with the cursor at 0; field
		/// initializers have already set STORAGE_SIZE when this body runs.
		/// </summary>
		public TrimbleStorage()
		{
			Pcmcia = new byte[STORAGE_SIZE];
			Index = 0;
		}
        #region Publics
        #region Properties
        /// <summary>
        /// The whole card image; a grid write that does not fit replaces it with a larger copy.
        /// </summary>
        public byte[] Pcmcia;
        /// <summary>
        /// The record getters and setters set this before reading or writing, but read3DPoint,
        /// read2DPoint and read1DPoint read wherever it currently points.
        /// </summary>
        public UInt32 Index;
        #endregion
        /// <summary>
        /// Loads the whole file as the image, with no padding, only when the name ends in .gps in
        /// any letter case; any other name leaves Pcmcia null.
        /// </summary>
        public TrimbleStorage(String filename)
        {
            if (filename.ToLower().EndsWith(".gps", StringComparison.OrdinalIgnoreCase))
            {
                FileInfo fileInfo = new FileInfo(filename);
                Int64 numBytes = fileInfo.Length;
                using (BinaryReader binReader = new BinaryReader(File.Open(filename, FileMode.Open)))
                    Pcmcia = binReader.ReadBytes((int)numBytes);
            }

        }

        public String kml()
        {
            return String.Empty;
        }

        public void writeKmz(String filename)
        {
            File.WriteAllText(filename, kml());
        }

        /// <summary>
        /// Writes the whole buffer, including any trailing zero bytes after the last record;
        /// FileMode.Create replaces an existing file.
        /// </summary>
        public void writeGps(String filename)
        {
            BinaryWriter binWriter = new BinaryWriter(File.Open(filename, FileMode.Create));
            binWriter.Write(Pcmcia);
            binWriter.Close();
        }

        #region Privates
        //Read functions
        private UInt32 readUInt32()
        {
			// Big-endian: the first byte is the most significant, so bytes 00 00 00 50 read as 80;
			// each call advances Index by 4.
			return (UInt32)((Pcmcia[Index++] << 24) | 
							(Pcmcia[Index++] << 16) | 
							(Pcmcia[Index++] <<  8) | 
							(Pcmcia[Index++]));

        }

        /// <summary>
        /// The first byte shifted left by 24 sets the int sign bit directly, so FF FF FF FE reads
        /// as -2.
        /// </summary>
        private Int32 readInt32()
        {
			return (Pcmcia[Index++] << 24) | 
				(Pcmcia[Index++] << 16) |
				(Pcmcia[Index++] << 8) |
				(Pcmcia[Index++]);

        }

        private UInt16 readUInt16()
        {
			return (UInt16)((Pcmcia[Index++] << 8) |
							(Pcmcia[Index++]));

        }

        /// <summary>
        /// The Int16 cast reinterprets the two combined bytes, so FF FE reads as -2 and 80 00 reads
        /// as -32768.
        /// </summary>
        private Int16 readInt16()
        {
			return (Int16)((Pcmcia[Index++] << 8) |
							(Pcmcia[Index++]));

        }

        /// <summary>
        /// Decodes the 32 bytes as UTF-8 and then strips NUL characters from both ends, which
        /// removes the zero padding that writeName adds.
        /// </summary>
        private String readName()
        {
            String name = Encoding.UTF8.GetString(Pcmcia, (int)Index, NAME_LENGTH);
            Index += NAME_LENGTH;
            return name.Trim('\0');
        }

        /// <summary>
        /// Reads x, y and z as big-endian Int16 values, six bytes in all; object initializers run
        /// in written order, which keeps this byte order.
        /// </summary>
        public Real_3D_Point read3DPoint()
        {
            Real_3D_Point point3D = new Real_3D_Point() 
            { x=readInt16(), y=readInt16(), z=readInt16()};
            return point3D;
        }

        public Real_2D_Point read2DPoint()
        {
            Real_2D_Point point2D = new Real_2D_Point() { x = readInt16(), y = readInt16() };
            return point2D;
        }

        public Real_1D_Point read1DPoint()
        {
            Real_1D_Point point1D = new Real_1D_Point() {z = readInt16() };
            return point1D;
        }

        //Write functions
        private void writeUInt32(UInt32 value)
        {
            // Mirrors readUInt32: writes the most significant byte first and advances Index by 4.
            Pcmcia[Index++] = (byte)((value >> 24) & 0xFF);
			Pcmcia[Index++] = (byte)((value >> 16) & 0xFF);
			Pcmcia[Index++] = (byte)((value >> 8) & 0xFF);
			Pcmcia[Index++] = (byte)((value) & 0xFF);
        }

        private void writeInt32(Int32 value)
        {
			Pcmcia[Index++] = (byte)((value >> 24) & 0xFF);
			Pcmcia[Index++] = (byte)((value >> 16) & 0xFF);
			Pcmcia[Index++] = (byte)((value >> 8) & 0xFF);
			Pcmcia[Index++] = (byte)((value) & 0xFF);
        }

        private void writeUInt16(UInt16 value)
        {
			Pcmcia[Index++] = (byte)((value >> 8) & 0xFF);
			Pcmcia[Index++] = (byte)((value) & 0xFF);
        }

        private void writeInt16(Int16 value)
        {
			Pcmcia[Index++] = (byte)((value >> 8) & 0xFF);
			Pcmcia[Index++] = (byte)((value) & 0xFF);
        }

        /// <summary>
        /// Always writes exactly 32 bytes: null gives 32 zero bytes, shorter names are zero-padded,
        /// and longer ones are cut at 32 bytes.
        /// </summary>
        private void writeName(String str)
        {
            byte[] bytes = new byte[NAME_LENGTH];

            if (str != null)
            {
                byte[] srcStringUtf8Bytes = System.Text.Encoding.UTF8.GetBytes(str);
                // Converting to ASCII replaces each non-ASCII character with the encoder's
                // replacement character, so each written byte is one character and the cut cannot
                // split a multi-byte sequence.
                byte[] utf8Bytes = System.Text.Encoding.Convert(Encoding.UTF8, Encoding.ASCII, srcStringUtf8Bytes);
                Buffer.BlockCopy(utf8Bytes, 0, bytes, 0,Math.Min(utf8Bytes.Length, NAME_LENGTH));
            }
            
            for (int i = 0; i < bytes.Length; i ++)
            {
                Pcmcia[Index++] = bytes[i];
            }
        }

        private void write3DPoint(Real_3D_Point p)
        {
            writeInt16(p.x);
            writeInt16(p.y);
            writeInt16(p.z);
        }

        private void write2DPoint(Real_2D_Point p)
        {
            writeInt16(p.x);
            writeInt16(p.y);
        }

        private void write1DPoint(Real_1D_Point p)
        {
            writeInt16(p.z);
        }
        #endregion
        #endregion

        #region Update

        /// <summary>
        /// Overwrites four bytes at an absolute position without moving Index; the setters use it
        /// to patch header offsets after writing their records.
        /// </summary>
        private void updateUInt32(UInt32 position, UInt32 value)
        {
            Pcmcia[position] = (byte)((value >> 24) & 0xFF);
            Pcmcia[position + 1] = (byte)((value >> 16) & 0xFF);
            Pcmcia[position + 2] = (byte)((value >> 8) & 0xFF);
            Pcmcia[position + 3] = (byte)((value) & 0xFF);
        }

        /// <summary>
        /// Reads a big-endian UInt32 at an absolute position without moving Index.
        /// </summary>
        private UInt32 checkUInt32(UInt32 position)
        {
            return
                   (UInt32)((Pcmcia[position] << 24) |
                   (Pcmcia[position + 1] << 16) |
                   (Pcmcia[position + 2] << 8) |
                   (Pcmcia[position + 3]));
        }
		/// <summary>
		/// Follows a chain of offsets, each stored as a UInt32 at the start of the previous
		/// location, and returns the last location whose stored offset is zero.
		/// </summary>
		private UInt32 getNextAvailableLocation(UInt32 startLocation)
		{
			UInt32 next = checkUInt32(startLocation);
			if (next > 0)
				return getNextAvailableLocation(next);

			return startLocation;

		}



        /*----------Getters----------*/

        private uint STORAGE_SIZE = 1034240;		//Just a guess but should be large enough to hold a decent size field.

        /// <summary>
        /// Fixed position where setField writes the field record; the bench, section, hinge and
        /// grid getters also read their list heads relative to this position, not from the card's
        /// first_field offset.
        /// </summary>
        private readonly UInt32 FIELD_START = 80;

        /// <summary>
        /// Byte length of a written field record: thirteen offsets (52), name (32), date (4), time
        /// (2), north (4), benchmark (6), three UInt16 values (6), first_bench and first_no_laser
        /// (8), lat and long (8), border_offset (2), bench_alt (4) and unused_1 (4), for a total of
        /// 132.
        /// </summary>
        private readonly UInt32 FIELD_SIZE = 132;

        private readonly UInt32 BENCH_SIZE = 52;

        /// <summary>
        /// Reads the 72-byte card header from offset 0; name is the 32-byte block after version and
        /// revision.
        /// </summary>
        public Card getCard()
        {
            Index = CARD_START;
            Card card = new Card()
            {
                next_block = readUInt32(),			//4
                first_field = readUInt32(),			//4
                first_free = readUInt32(),			//4
                id = readUInt32(),					//4
                version = readUInt16(),				//2
                revision = readUInt16(),            //2
                name = readName(),                  //32
                date = readUInt32(),                //4
                time = readUInt16(),                //2
                flag = readUInt16(),                //2
                checksum = readUInt32(),            //4
                anti_checksum = readUInt32(),       //4
                first_time = readUInt32()           //4
            };
            return card;
        }

        /// <summary>
        /// Writes the header fields in the same order and widths that getCard reads them.
        /// </summary>
        public void setCard(Card c)
        {
            Index = CARD_START;
            writeUInt32(c.next_block);
            writeUInt32(c.first_field);
            writeUInt32(c.first_free);
            writeUInt32(c.id);
            writeUInt16(c.version);
            writeUInt16(c.revision);
            writeName(c.name);
            writeUInt32(c.date);
            writeUInt16(c.time);
            writeUInt16(c.flag);
            writeUInt32(c.checksum);
            writeUInt32(c.anti_checksum);
            writeUInt32(c.first_time);
        }

        /// <summary>
        /// Holds the field from the last getField call; getGridData hands it to each
        /// TrimbleGridHelper, so getField has to run before getDesignHelper or getOriginalHelper.
        /// </summary>
        Field aField;
        public Field getField()
		{
			// The field's position comes from the first_field offset at byte 4; a zero offset
			// means there is no field and returns null.
			Index = checkUInt32(CARD_START + 4);
			if (Index <= 0)
			{
				return null;
			}
			// Reads in the same order that setField writes; first_field is not part of the stored
			// record and stays 0.
			Field field = new Field()
			{
				next_block = readUInt32(),
				next_field = readUInt32(),

				first_laser = readUInt32(),
				first_interior = readUInt32(),
				first_inc_border = readUInt32(),
				first_exc_border = readUInt32(),

				first_progress_interior = readUInt32(),
				first_progress_inc_border = readUInt32(),
				first_progress_exc_border = readUInt32(),
				first_section = readUInt32(),

				first_hinge = readUInt32(),
				first_design = readUInt32(),
				first_original = readUInt32(),
				name = readName(),
				date = readUInt32(),
				time = readUInt16(),
				north = readUInt32(),
				benchmark = read3DPoint(),
				x_slope = readInt16(),
				y_slope = readUInt16(),
				flags = readUInt16(),
				first_bench = readUInt32(),
				first_no_laser = readUInt32(),
				bench_lat = readInt32(),
				bench_long = readInt32(),
				border_offset = readUInt16(),
				bench_alt = readInt32(),
				unused_1 = readUInt32()
			};
			aField = field;
			return field;
		}

        public void setField(Field f)
        {
            // Always writes at byte 80, whatever the card's current first_field value is.
            Index = FIELD_START;
            writeUInt32(f.next_block);
            writeUInt32(f.next_field);

            writeUInt32(f.first_laser);
            writeUInt32(f.first_interior);
            writeUInt32(f.first_inc_border);
            writeUInt32(f.first_exc_border);

            writeUInt32(f.first_progress_interior);
            writeUInt32(f.first_progress_inc_border);
            writeUInt32(f.first_progress_exc_border);
            writeUInt32(f.first_section);

            writeUInt32(f.first_hinge);
            writeUInt32(f.first_design);
            writeUInt32(f.first_original);

            writeName(f.name);
            writeUInt32(f.date);
            writeUInt16(f.time);
            writeUInt32(f.north);
            write3DPoint(f.benchmark);

            writeInt16(f.x_slope);
            writeUInt16(f.y_slope);
            writeUInt16(f.flags);
            writeUInt32(f.first_bench);
            writeUInt32(f.first_no_laser);

            writeInt32(f.bench_lat);
            writeInt32(f.bench_long);
            writeUInt16(f.border_offset);
            writeInt32(f.bench_alt);
            writeUInt32(f.unused_1);

            // Points next_block and first_field at the field and moves the free offset to 212, the
            // first byte after it, so later appends overwrite anything appended before this call.
            updateUInt32(0, FIELD_START);
            updateUInt32(4, FIELD_START);
            updateUInt32(8, FIELD_START + FIELD_SIZE);
        }

        public List<Bench> getBenches()
        {
            // The first bench offset sits at field offset 106 (absolute byte 186), right after the
            // thirteen offsets, name, date, time, north, benchmark, slopes and flags.
            Index = checkUInt32(FIELD_START + 106);
            List<Bench> benches = new List<Bench>();
            HashSet<UInt32> visited = new HashSet<UInt32>();
            while (Index > 0)
            {
                // A revisited position means the next_bench links form a loop, which would
                // otherwise repeat forever.
                if (!visited.Add(Index))
                {
                    throw new InvalidDataException("The benchmark list in the file refers back to an earlier entry.");
                }
                Bench bench = getBench();
                benches.Add(bench);
                // Moves to the next bench through its next_bench offset rather than by record
                // size; zero ends the loop, and a zero head gives an empty list.
                Index = bench.next_bench;
            }
            return benches;
        }

        /// <summary>
        /// Reads at the current Index: two UInt32 offsets, a 32-byte name, a point and two UInt16
        /// values.
        /// </summary>
        private Bench getBench()
        {
            Bench b = new Bench
            {
                next_block = readUInt32(),
                next_bench = readUInt32(),
                name = readName(),
                benchmark = read3DPoint(),
                unused_1 = readUInt16(),
                unused_2 = readUInt16()
            };
            return b;
        }

        public void setBenchmarks(List<Bench> benchmarks)
        {
            // Benches are appended at the free offset stored at byte 8 of the card header.
            UInt32 position = checkUInt32(CARD_START + 8);
            Index = position;
            UInt32 counter = position;

            for (int i = 0; i < benchmarks.Count; i++)
            {
                Bench bench = benchmarks[i];

                bench.next_block = counter;
                counter += BENCH_SIZE;					//Always 52 bytes.
                // Example: starting at 212 with two benches, the first gets next_block 212 and
                // next_bench 264, the second gets 264 and 0, and the free offset ends at 316.
                bench.next_bench = (i == benchmarks.Count - 1) ? 0 : counter;
                writeUInt32(bench.next_block);
                writeUInt32(bench.next_bench);
                writeName(bench.name);
                write3DPoint(bench.benchmark);
                writeUInt16(bench.unused_1);
                writeUInt32(bench.unused_2);
            }

            // The field's first_bench points at the first bench, or is zeroed for an empty list,
            // in which case the free offset also stays where it was.
            updateUInt32(FIELD_START + 106, benchmarks.Count > 0 ? position : 0u);
            updateUInt32(CARD_START + 8, counter);
        }

        public List<Section> getSections()
        {
            // The section list head is at field offset 36 (absolute byte 116).
            UInt32 position = checkUInt32(FIELD_START + 36);
            return getLines(position);
        }

        public void setSections(List<Section> l, Boolean isHinge)
        {

			/*
			 * This isn't the best code but what needs to happen here is
			 * We try to save the features in the correct place. First we must position
			 * the index where the space for sections/hinges starts. This happens to be the
			 * end of the allocated space.
			 * 
			 * Then we go through each section/hinge and update the bytes. Doing this makes
			 * all other space started to be overwritten by the sections. Since we only use
			 * what our field will have and really don't need to know what else was in the file
			 * this works.
			 * 
			 */


            UInt32 position = checkUInt32(CARD_START + 8);
			Index = position;
			UInt32 counter = position;
		
            for (Int32 i = 0; i < l.Count; i ++)
			{
                Section section = l[i];
                // size counts points, not bytes; getSize turns it into 24 bytes plus 6 per point
                // to place the next line.
                section.line.size=(UInt32) section.points.Count;
                section.line.next_block=counter;
                counter+=section.getSize();
                // The last line gets 0 so that getLines stops; starting at 316 with 10 points, the
                // next line begins at 400.
                section.line.next_line=(i==l.Count-1)?0:counter;
                // setLine writes the header at Index, and the point loop carries on from where it
                // stops, so each header and its points are contiguous.
                setLine(section.line);
                for (Int32 j = 0; j < section.points.Count; j++)
				{
                    writeInt16(section.points[j].x);
                    writeInt16(section.points[j].y);
                    writeInt16(section.points[j].z);
				}
	
			}
            // Hinges use the head at field offset 40 and sections the head at offset 36, so one
            // writer serves both lists.
            UInt32 next_section = (isHinge) ? (FIELD_START + 40) : (FIELD_START + 36);
            updateUInt32(next_section, position);
			updateUInt32(CARD_START+8, counter);
        }

        /// <summary>
        /// Walks a list of lines from first, following next_line until it is zero; a zero head
        /// gives null rather than an empty list.
        /// </summary>
        private List<Section> getLines(UInt32 first)
        {
            List<Section> sections = new List<Section>();
            if (first > 0)
            {
                Index = first;
                HashSet<UInt32> visited = new HashSet<UInt32>();

                uint next;
                do
                {
                    // A repeated position means the next_line chain loops back to an earlier line.
                    if (!visited.Add(Index))
                    {
                        throw new InvalidDataException("The line list in the file refers back to an earlier entry.");
                    }
                    Section s = new Section();
                    Line_Str line = getLine_Str();
                    s.line = line;
                    // The product is widened to Int64 so a huge stored size cannot wrap around;
                    // each point needs six bytes after the header.
                    if ((Int64)line.size * 6 > Pcmcia.Length - Index)
                    {
                        throw new InvalidDataException("The line point count exceeds the file size.");
                    }
                    for (int i = 0; i < line.size; i++)
                    {
                        s.points.Add(read3DPoint());
                    }
                    sections.Add(s);
                    next = Index = line.next_line;
                } while (next > 0);
            }
            else
            {
                sections = null;
            }
            return sections;
        }

        /// <summary>
        /// Reads the 24-byte line header at the current Index, in the order that setLine writes it.
        /// </summary>
        private Line_Str getLine_Str()
        {
            Line_Str l = new Line_Str
            {
                next_block = readUInt32(),
                next_line = readUInt32(),
                next_portion = readUInt32(),
                size = readUInt32(),
                compressed = readUInt16(),
                smallest = read3DPoint()
            };

            return l;
        }
        private void setLine(Line_Str l)
        {

            writeUInt32(l.next_block);
            writeUInt32(l.next_line);
            writeUInt32(l.next_portion);
            writeUInt32(l.size);
            writeUInt16(l.compressed);
            write3DPoint(l.smallest);
        }


        public List<Section> getHinges()
        {
            // The hinge list head is at field offset 40 (absolute byte 120).
            UInt32 position = checkUInt32(FIELD_START + 40);
            return getLines(position);
        }

        /// <summary>
        /// Reads a 48-byte grid header at the current Index; the heights follow directly after it.
        /// </summary>
        private TrimbleGrid getGrid()
        {
            return new TrimbleGrid
            {
                next_block = readUInt32(),
                next_grid = readUInt32(),
                next_portion_left = readUInt32(),
                next_portion_right = readUInt32(),
                next_portion_up = readUInt32(),
                next_portion_down = readUInt32(),
                origin = read2DPoint(),
                size = read2DPoint(),
                precision = readUInt16(),
                compressed = readUInt16(),
                smallest = read1DPoint(),
                num_points = readUInt32(),
                unused_1 = readUInt16(),
                unused_2 = readUInt32()
            };
        }


        public void setDesignGrid(TrimbleGrid g, short[] data, Boolean canExceedMaxStorageSize)
        {
            UInt32 position = checkUInt32(CARD_START + 8);
            Index = position;

            // size is the end position of the header plus heights; with position 400 and 100
            // points it is 400 + 248 = 648.
            UInt32 size = Index + g.getSize();

            //I decided to try processing the high res number set.
            //This verifies the storage array is large enough
            //first by checking the size, if it is then it doesn't
            //matter, however if it isn't I expand the size array.
            //Copy and overwrite. This is ok since I write it to cache
            //if needed I will later just override write back to the orginal file
            //If it wasn't laready there
            if (size > Pcmcia.Length)
            {
                // Example: with a 500000-byte file loaded, a grid ending at 600000 grows the
                // buffer to 1034240, while a grid ending at 1100000 without
                // canExceedMaxStorageSize throws.
                if (canExceedMaxStorageSize || size <= STORAGE_SIZE)
                {
                    STORAGE_SIZE = Math.Max(STORAGE_SIZE, size);
                    byte[] newPcmcia = new byte[STORAGE_SIZE];
                    Buffer.BlockCopy(Pcmcia, 0, newPcmcia, 0, Pcmcia.Length);
                    Pcmcia = newPcmcia;
                }
                else
                {
                    throw new Exception("The maximum size of the file has been exceeded.");
                }
            }

            // The written grid has no successor, because both link offsets are stored as zero.
            g.next_grid = 0;
            g.next_block = 0;
            setGrid(g, data);
            // The design grid head sits at field offset 44, and the free offset then moves past
            // the header and the num_points heights that getSize counts.
            updateUInt32(FIELD_START + 44, position);
            updateUInt32(CARD_START + 8, position + g.getSize());
        }

        public void setOriginalGrid(TrimbleGrid g, short[] data, Boolean canExceedMaxStorageSize)
        {
            UInt32 position = checkUInt32(CARD_START + 8);
            Index = position;

            UInt32 size = Index + g.getSize();

            //I decided to try processing the high res number set.
            //This verifies the storage array is large enough
            //first by checking the size, if it is then it doesn't
            //matter, however if it isn't I expand the size array.
            //Copy and overwrite. This is ok since I write it to cache
            //if needed I will later just override write back to the orginal file
            //If it wasn't laready there
            if (size > Pcmcia.Length)
            {
                if (canExceedMaxStorageSize || size <= STORAGE_SIZE)
                {
                    STORAGE_SIZE = Math.Max(STORAGE_SIZE, size);
                    byte[] newPcmcia = new byte[STORAGE_SIZE];
                    Buffer.BlockCopy(Pcmcia, 0, newPcmcia, 0, Pcmcia.Length);
                    Pcmcia = newPcmcia;
                }
                else
                {
                    throw new Exception("The maximum size of the file has been exceeded.");
                }
            }

            g.next_grid = 0;
            g.next_block = 0;
            setGrid(g, data);
            // The original grid head sits at field offset 48; apart from that, this follows
            // setDesignGrid step for step.
            updateUInt32(FIELD_START + 48, position);
            updateUInt32(CARD_START + 8, position + g.getSize());
        }

        /// <summary>
        /// Writes the header and then every value of data; data should hold exactly num_points
        /// values, because callers advance the free offset by getSize, which counts num_points.
        /// </summary>
        private void setGrid(TrimbleGrid g, short[] data)
        {
            writeUInt32(g.next_block);
            writeUInt32(g.next_grid);
            writeUInt32(g.next_portion_left);
            writeUInt32(g.next_portion_right);
            writeUInt32(g.next_portion_up);
            writeUInt32(g.next_portion_down);
            write2DPoint(g.origin);

            write2DPoint(g.size);
            writeUInt16(g.precision);
            writeUInt16(g.compressed);
            write1DPoint(g.smallest);

            writeUInt32(g.num_points);
            writeUInt16(g.unused_1);
            writeUInt32(g.unused_2);

            for (Int32 i = 0; i < data.Length; i++)
            {
                writeInt16(data[i]);
            }
        }

        /// <summary>
        /// The design grid head is at field offset 44; returns null when it is zero.
        /// </summary>
        public HelperCode.TrimbleGridHelper getDesignHelper()
        {
            UInt32 position = checkUInt32(FIELD_START + 44);
            return getGridData(position);
        }

        public HelperCode.TrimbleGridHelper getOriginalHelper()
        {
            UInt32 position = checkUInt32(FIELD_START + 48);
            return getGridData(position);
        }

        private HelperCode.TrimbleGridHelper getGridData(UInt32 first)
        {
            if (first == 0)
                return null;
            Index = first;
            TrimbleGrid grid = getGrid();
            // Widened to Int64 before the bounds test, so the two-bytes-per-point total cannot
            // wrap.
            if ((Int64)grid.num_points * 2 > Pcmcia.Length - Index)
            {
                throw new InvalidDataException("The grid point count exceeds the file size.");
            }
            Int32 n = (Int32)grid.num_points;

            Int32[] gridData = new Int32[n];

            // Each Int16 is widened to Int32, which keeps the -32768 empty-cell marker intact.
            for (Int32 i = 0; i < n; i++)
                gridData[i] = readInt16();
            // The helper gets the field cached by the last getField call, or null if no field has
            // been read.
            return new HelperCode.TrimbleGridHelper(grid, gridData, aField);
        }

        /// <summary>
        /// Reads the card, field, benchmarks, sections and hinges in order and joins their text;
        /// the section and hinge lists are null-checked because getLines returns null for a zero
        /// head.
        /// </summary>
        public String getLog()
        {

            StringBuilder logger = new StringBuilder();
            Card c1 = getCard();
            Field field = getField();
            List<Bench> benches = getBenches();
            List<Section> sections = getSections();
            List<Section> hinges = getHinges();
            logger.Append(c1.ToString());
            if (field != null)
                logger.Append(field.ToString());
            for (Int32 i = 0; i < benches.Count; i++)
            {
                logger.Append(benches[i].ToString());
            }
            if (sections != null)
            {
                for (Int32 i = 0; i < sections.Count; i++)
                {
                    logger.Append(sections[i].ToString());
                }
            }
            if (hinges != null)
            {
                for (Int32 i = 0; i < hinges.Count; i++)
                {
                    logger.Append(hinges[i].ToString());
                }
            }
            return logger.ToString();
        }

    #endregion
    }
}
