/*
 * Reads billing transfer files made of numbered field records (three-character prefix,
 * four-character field id, then content) and fixed 128-character private-billing blocks, and
 * writes pseudonymized or per-BSNR copies of them. A shared praxis object collects header values
 * such as KV, quarter, year, KVNR and practice name. InitKVDT passes each record through
 * AnonymField and then WriteField, and the two share the current patient's name, first name and
 * birth date through instance fields plus a running patient counter. SplitKVDT first gathers the
 * distinct 0212 values with BSNRListe, then runs SplitKVDTForBSNR once per value.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace KVDT
{
	internal class kvdtReader
	{
		/// <summary>
		/// Original name, first name and birth date of the current patient, stored by AnonymField
		/// and consumed and cleared by WriteField when the birth-date record arrives.
		/// </summary>
		private string strName, strVorname, strGebDatum;
		private int rowCounter = 0;
		/// <summary>
		/// Pseudonym number for the next patient; starts at 1, grows once per hashed patient and is
		/// not reset between InitKVDT calls.
		/// </summary>
		private int patCounter = 1;
		public string strFieldList = "";
		public long lNameCount = 0;
		/// <summary>
		/// Header values gathered from field records; GetKVDT builds its label from them.
		/// </summary>
		private Praxis praxis = new Praxis();
        /// <summary>
        /// Distinct 0212 contents found by BSNRListe, in first-seen order.
        /// </summary>
        private System.Collections.ArrayList alBSnr = new System.Collections.ArrayList();

		public kvdtReader()
		{
			rowCounter = 0;
			// Every id is four digits followed by a semicolon, so AnonymField's substring search
			// on a four-digit id can only match a whole entry.
			strFieldList = "3100;3101;3102;3104;3105;"+
				"3201;3202;3205;3207;3209;"+
				"4243;"+
				"3301;3302;";
		}
		/// <summary>
		/// Scans the header only until 9204 or 3101 is seen, or the file ends, then returns a label
		/// of the form year/quarter_KVNR name; names not ending in CON or ANO give false and leave
		/// text unchanged.
		/// </summary>
		public bool GetKVDT(string txtFileName, ref string text)
		{	
			if (!txtFileName.ToUpper().EndsWith("CON") &&
				!txtFileName.ToUpper().EndsWith("ANO")) return false;
            FileStream fin = File.OpenRead(txtFileName);
            StreamReader r;
            // Names starting with X are read as code page 850, all others with the system default
            // encoding.
            if (!(new FileInfo(txtFileName)).Name.ToUpper().StartsWith("X"))
                r = new StreamReader(fin, Encoding.Default);
            else
                r = new StreamReader(fin, Encoding.GetEncoding(850));

            string strField = "", strContent = "", sLine = "";
            int iLen = 0;
            bool bDone = false;
            while (!bDone && ReadNextRecord(r, ref strField, ref strContent, ref iLen, ref sLine))
            {
                switch (strField)
                {
                    case "9102":
                        praxis.strKV = strContent;
                        break;
                    case "9204":
                        // The first character is the quarter and the rest is the year, so content
                        // "ABCD" gives quarter "A" and year "BCD"; empty content would throw here.
                        praxis.strQuartal = strContent.Substring(0, 1);
                        praxis.strJahr = strContent.Substring(1);
                        bDone = true;
                        break;
                    case "0201":
                        praxis.strKVNR = strContent;
                        break;
                    case "0203":
                        praxis.strName = strContent;
                        break;
                    case "3101":
                        bDone = true;
                        break;
                }
            }
            r.Close();
            fin.Close();
            text = praxis.strJahr+"/"+praxis.strQuartal+"_"+praxis.strKVNR+" "+praxis.strName;
            return true;
		}

		/// <summary>
		/// Splits one line into field id (characters 3 to 6) and content (from 7), and returns
		/// false only at end of stream.
		/// </summary>
		private bool ReadNextRecord(StreamReader s, ref string strField, ref string strContent, 
			ref int length, ref string line)
		{
			rowCounter++;
			try
			{
				if (s.Peek() > -1)
				{
					string sLine = s.ReadLine();
					line = sLine;
					// The +2 accounts for the CR LF line ending.
					length = sLine.Length+2;
					strField = sLine.Substring(3, 4);
					try
					{
						strContent = sLine.Substring(7);
					}
					catch{}
				}
				else
					return false;
			}
			catch
			{
				// A line shorter than seven characters gives an empty field and content but still
				// returns true, so callers keep reading.
				strField = strContent = "";
			}
			return true;
		}

		/// <summary>
		/// Pseudonymizes a CON or ANN file into a sibling file with ".ano" appended, in the input
		/// encoding, and returns how many lines WriteField reported to the parent.
		/// </summary>
		public int InitKVDT(string txtFileName, kvdtPseudonymizer parent)
		{
			int numLines = 0;
			rowCounter = 0;
			if (!txtFileName.ToUpper().EndsWith("CON") &&
				!txtFileName.ToUpper().EndsWith("ANN")) return 0;

            FileStream fin = File.OpenRead(txtFileName);
            FileInfo fi = new FileInfo(txtFileName);

            StreamReader r;
            if(!fi.Name.ToUpper().StartsWith("X"))
                r = new StreamReader(fin, Encoding.Default);
            else
                r = new StreamReader(fin, Encoding.GetEncoding(850));
			StreamWriter w = new StreamWriter(txtFileName+".ano", false, r.CurrentEncoding);

			string strField = "", strContent = "", sLine;
			int iLen = 0;
			strGebDatum = strVorname = strName = "";
			sLine = "";
			while (ReadNextRecord(r, ref strField, ref strContent, ref iLen, ref sLine))
			{
				// AnonymField must run before WriteField so that written name fields already hold
				// the counter while the originals stay in the fields used for the hash.
				AnonymField(strField, ref strContent); // change content
				string text;
				text = WriteField(w, strField, strContent);
				if (text != "")
				{
					numLines++;
					parent.AddText(text);
				}
			}
			r.Close();
			w.Close();
			return numLines;
		}

		/// <summary>
		/// Returns true when the field is in strFieldList; name and first-name records are replaced
		/// by the five-digit patient counter, and other listed fields are blanked.
		/// </summary>
		private bool AnonymField(string strField, ref string strContent)
		{
			if(strFieldList.IndexOf(strField)>=0)
			{
				switch(strField)
				{
					case "3101":
					case "3201":
					case "3301":
					{
						strName = strContent;
						// With patCounter 7 the content becomes "00007", and the first-name record
						// of the same patient gets the same value because the counter only grows
						// in WriteField.
						strContent = patCounter.ToString("00000");
					break;
				}
				case "3102":
				case "3202":
				case "3302":
				{
					strVorname = strContent;
					strContent = patCounter.ToString("00000");
					break;
				}
				case "3103":
				case "3303":
				case "3203":
				{
					strGebDatum = strContent;
					break;
				}
				case "3106":
					break;
				// Listed fields without their own case, such as 3100, 3104 or 4243, are kept as
				// records with empty content.
				default:
				{
					strContent = "";
					break;
				}
			}
			return true;
		}
		else
		{
			// Birth dates are not in the list; they are remembered here for the hash and their
			// content stays unchanged.
			switch(strField)
			{
					// for firstname + lastname + birthday
				case "3103":
				case "3203":
				case "3303":
				{
					strGebDatum = strContent;
					break;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Writes one record with "000" as its prefix, or drops it, and returns a text for the parent
	/// only for hashed birth-date records or a short 0201 value.
	/// </summary>
	private string WriteField(StreamWriter w, string strField, string strContent)
	{
		string strRet = "";
		switch(strField)
		{
			// Header fields up to 0201 are stored in praxis and not written to the output.
			case "9102":
				praxis.strKV = strContent;
				break;
			case "9204":
				praxis.strQuartal = strContent.Substring(0,1);
				praxis.strJahr = strContent.Substring(1);
				break;
			case "0103":
				praxis.strSoftware = strContent;
				break;
			case "0202":
				praxis.strPraxisArt = strContent;
				break;
			case "0205":
				praxis.strStrasse = strContent;
				break;
			case "0215":
				praxis.strPLZ = strContent;
				break;
			case "0216":
				praxis.strOrt = strContent;
				break;
			case "0203":
				praxis.strName = strContent;
				break;
			case "0201":
				praxis.strKVNR = strContent;
				// Characters 2 and 3 of the KVNR are taken; if the content is shorter than four
				// characters, the raw field and content are returned, so InitKVDT counts it and
				// passes it on.
				try
				{
					praxis.strHPG = strContent.Substring(2,2);
				}
				catch
				{
					return strField+strContent;
				}
				break;
			// The name and first name must arrive before this birth-date record, or the hash and
			// the returned text are built from empty strings.
			case "3303":
			case "3103":
			{
				strRet = strName+", "+strVorname+" *"+strGebDatum+"=";
				string strNameForEncoding = strName+strVorname+strGebDatum;

                // The hash covers name, first name and birth date concatenated and encoded as
                // UTF-7, and it replaces the birth-date record as field 3000 in Base64.
                byte[] nameHash = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF7.GetBytes(strNameForEncoding));
				w.WriteLine("0003000"+Convert.ToBase64String(nameHash));
				strRet += Convert.ToBase64String(nameHash);
				strGebDatum = strName = strVorname = "";
				// Resetting the stored values and advancing the counter closes the patient, so the
				// next name records get the next number.
				patCounter ++;
				return strRet;
			}
			case "3673":
				w.WriteLine("0003673"+strContent);
				break;
			case "3674":
				w.WriteLine("0003674"+strContent);
				break;
			case "3675":
				w.WriteLine("0003675"+strContent);
				break;
			case "9901":
				break;
			// Content "1N" is written as "1"; every other 5001 value is kept.
			case "5001":
				if (strContent == "1N")
					strContent = "1";
				w.WriteLine("000"+strField+strContent);
				break;
			// These fields and 9901 are dropped from the output.
			case "5023":
			case "5020":
			case "5021":
			case "5039":
				break;
			// The original length prefix is replaced by "000"; a record with an empty field id
			// therefore becomes the bare line "000".
			default:
				w.WriteLine("000"+strField+strContent);
				break;
		}
		return strRet;
	}

		/// <summary>
		/// Stores KV, quarter, year, KVNR and its characters 2 and 3 in praxis without writing
		/// anything; a KVNR shorter than four characters leaves strHPG unchanged.
		/// </summary>
		private void StorePraxisField(string strField, string strContent)
		{
			switch(strField)
			{
				case "9102":
					praxis.strKV = strContent;
					break;
				case "9204":
					praxis.strQuartal = strContent.Substring(0,1);
					praxis.strJahr = strContent.Substring(1);
					break;
				case "0201":
					praxis.strKVNR = strContent;
					try
					{
						praxis.strHPG = strContent.Substring(2,2);
					}
					catch{}
					break;
			}
		}

		/// <summary>
		/// Reads fixed 128-character blocks, takes the block type from characters 12 to 14, and
		/// builds a label from the 000 block's first six characters and the date range of all 700
		/// blocks.
		/// </summary>
		public bool GetPrivat(string txtFileName, ref string text)
		{
			StreamReader r = new StreamReader(File.OpenRead(txtFileName), Encoding.Default);
			Char[] line = new Char[128];
			int len = r.ReadBlock(line, 0, 128);
			rowCounter = 0;
			UTF8Encoding utf8 = new UTF8Encoding();
			String strLine;
			string strType;
			string strDatum;
			// Without any 700 block, the label shows the starting bounds, the current time and the
			// fixed early date.
			DateTime dt, dtVon = DateTime.Now, dtBis = new DateTime(1999,1,1);
			while (len > 0)
			{
				// The whole 128-character array is converted, so a short last block still carries
				// the characters of the previous block past len.
				strLine = utf8.GetString(utf8.GetBytes(line));
				strType = strLine.Substring(12, 3);
				switch(strType)
				{
					case "000":
						text = "Privat für "+strLine.Substring(0,6);
						break;
					case "700":
						// Six characters DDMMYY become "DD.MM.YY" and are parsed with the current
						// culture, so an invalid value throws.
						strDatum = strLine.Substring(15, 6);
						dt =Convert.ToDateTime(strDatum.Substring(0, 2)+"."+
							strDatum.Substring(2, 2)+"."+
							strDatum.Substring(4));
						if (dt > dtBis)
							dtBis = dt;
						if (dt < dtVon)
						{
							dtVon = dt;
						}
						break;
				}
				line.Initialize();
				// CR and LF characters between blocks are skipped one at a time so that each block
				// starts on its own data.
				while (r.Peek() == 13 || r.Peek() == 10)
					r.ReadBlock(line, 0, 1);
				len = r.ReadBlock(line, 0, 128);
			}
			r.Close();
			text += " vom "+dtVon.ToString("dd.MM.yy")+"-"+
				dtBis.ToString("dd.MM.yy");
			return true;
		}

		/// <summary>
		/// Copies the blocks to a file with ".ano" appended, blanks part of every 200 block, and
		/// returns the number of 200 blocks.
		/// </summary>
		public int InitPrivat(string txtFileName, kvdtPseudonymizer parent)
		{
			int numLines = 0;
			rowCounter = 0;
			StreamReader r = new StreamReader(File.OpenRead(txtFileName), Encoding.Default);
			StreamWriter w = new StreamWriter(txtFileName+".ano", false, r.CurrentEncoding);
			Char[] line = new Char[128];
			int len = r.ReadBlock(line, 0, 128);
			UTF8Encoding utf8 = new UTF8Encoding();
			String strLine;
			int i;
			string strType;
			while (len > 0)
			{
				strLine = utf8.GetString(utf8.GetBytes(line));
				strType = strLine.Substring(12, 3);
				switch(strType)
				{
					case "200":
						// The parent receives characters 23 to 123, taken before blanking, while
						// the loop below blanks only positions 23 through 100.
						parent.AddText(strLine.Substring(23, 101));
						for (i = 23; i < 101; i++)
						{
							line[i] = ' ';
						}
						// Blocks are written without the skipped CR LF, so the output is one
						// continuous run of blocks.
						w.Write(line, 0, len);
						numLines++;
						break;
					default:
						w.Write(line, 0, len);
						break;
				}
				line.Initialize();
				while (r.Peek() == 13 || r.Peek() == 10)
					// LF,CR wegwerfen
					r.ReadBlock(line, 0, 1);
				len = r.ReadBlock(line, 0, 128);
			} // while
			r.Close();
			w.Close();
			return numLines;
		} // InitPrivat

		/// <summary>
		/// Fills alBSnr with distinct 0212 contents of a CON or ANN file; numLines is never raised,
		/// so the return value is 0.
		/// </summary>
		public int BSNRListe(string txtFileName, kvdtPseudonymizer parent)
		{
            alBSnr.Clear();

			int numLines = 0;
			rowCounter = 0;
			if (!txtFileName.ToUpper().EndsWith("CON") &&
				!txtFileName.ToUpper().EndsWith("ANN")) return 0;
            FileStream fin = File.OpenRead(txtFileName);
            FileInfo fi = new FileInfo(txtFileName);

            StreamReader r;
            if(!fi.Name.ToUpper().StartsWith("X"))
                r = new StreamReader(fin, Encoding.Default);
            else
                r = new StreamReader(fin, Encoding.GetEncoding(850));
			string strField = "", strContent = "", sLine;
			int iLen = 0;
			strGebDatum = strVorname = strName = "";
			sLine = "";
            while (ReadNextRecord(r, ref strField, ref strContent, ref iLen, ref sLine))
            {
                if (strField == "0212")
                {
                    if (!alBSnr.Contains(strContent))
                        alBSnr.Add(strContent);
                }
                // Scanning stops at the first record whose content is "adt0".
                if (strContent == "adt0") break;
            }
			r.Close();
			return numLines;
		}

		/// <summary>
		/// Writes a copy named by the input path plus "_", the BSNR and ".con", encoded as
		/// ISO-8859-15, and returns the number of 8000 records read.
		/// </summary>
		public int SplitKVDTForBSNR(string txtFileName, kvdtPseudonymizer parent, string strBSNR)
		{
			int numLines = 0;
			rowCounter = 0;
			if (!txtFileName.ToUpper().EndsWith("CON") &&
				!txtFileName.ToUpper().EndsWith("ANN")) return 0;

            FileStream fin = File.OpenRead(txtFileName);
            FileInfo fi = new FileInfo(txtFileName);

            Encoding encLaptop = Encoding.GetEncoding("iso-8859-15");

            StreamReader r;
            if (!fi.Name.ToUpper().StartsWith("X"))
                r = new StreamReader(fin, Encoding.Default);
            else
                r = new StreamReader(fin, encLaptop);

			StreamWriter w = new StreamWriter(txtFileName+"_"+strBSNR+".con",false,encLaptop);
			string strField = "", strContent = "", sLine;
			int iLen = 0;
			strGebDatum = strVorname = strName = "";
			// bScheinGood marks a group whose 8000 content does not start with "0"; bScheinFound
			// holds whether the latest 5099 matched the BSNR; bScheinWritten holds whether a
			// matching service block reached alAbr in the current group.
			bool bStart = false, bScheinFound = false, bScheinGood = true, bScheinWritten = false;
			System.Collections.ArrayList alPat = new System.Collections.ArrayList();
			System.Collections.ArrayList alAbr = new System.Collections.ArrayList();
			System.Collections.ArrayList alLab = new System.Collections.ArrayList();
			System.Collections.ArrayList alBer = new System.Collections.ArrayList();
			sLine = "";
            while (ReadNextRecord(r, ref strField, ref strContent, ref iLen, ref sLine))
            {
                if (sLine.Trim() == "")
                    continue;
                // Each 8000 record first flushes the group before it: good groups are written
                // whole, other groups only if a matching service block was found.
                if (strField == "8000")
                {
                    numLines++;
                    if (bScheinGood)
                    {
                        foreach (string s in alPat)
                        {
                            w.WriteLine(s);
                        }
                        alPat.Clear();
                    }
                    else
                    {
                        // Pending service lines in alBer join alAbr only when the last 5099
                        // matched.
                        if (alBer.Count > 0 && bScheinFound)
                        {
                            foreach (string s in alBer)
                                alAbr.Add(s);
                            bScheinWritten = true;
                        }
                        alBer.Clear();
                        foreach (string s in alLab)
                            alAbr.Add(s);
                        alLab.Clear();
                        if (bScheinWritten)
                        {
                            foreach (string s in alAbr)
                            {
                                w.WriteLine(s);
                            }
                        }
                        alAbr.Clear();
                    }
                }
                if (strField == "8000")
                {
                    // bScheinWritten is reset only here, so each "0" group must find its own
                    // matching block.
                    if (!strContent.StartsWith("0"))
                        bScheinGood = true;
                    else
                    {
                        bScheinGood = false;
                        bScheinWritten = false;
                    }
                }
                if (bScheinGood)
                {
                    alPat.Add(sLine);
                }
                else
                {
                    // In a "0" group only 8000, 30xx, 31xx, 4xxx, 5xxx, 6xxx and 36xx lines are
                    // kept; other fields and blank lines are dropped.
                    if (strField.StartsWith("8000") || strField.StartsWith("30") || strField.StartsWith("31") || strField.StartsWith("4"))
                    {
                        alAbr.Add(sLine);
                    }
                    // A 6xxx or 36xx line closes the pending service block before it is collected
                    // into alLab.
                    if (strField.StartsWith("6") || strField.StartsWith("36"))
                    {
                        if (alBer.Count > 0 && bScheinFound)
                        {
                            foreach (string s in alBer)
                                alAbr.Add(s);
                            bScheinWritten = true;
                        }
                        alBer.Clear();
                        alLab.Add(sLine);
                    }
                    if (strField.StartsWith("5"))
                    {
                        // Example: 5000 A, 5099 X, 5000 B, 5099 Y with BSNR X; at 5000 B, block A
                        // moves to alAbr because X matched, then Y clears bScheinFound, so block B
                        // is discarded at the next 8000.
                        if (strField == "5000")
                        {
                            if (bScheinFound && alBer.Count > 0)
                            {
                                foreach (string s in alBer)
                                    alAbr.Add(s);
                                bScheinWritten = true;
                            }
                            alBer.Clear();
                        }
                        alBer.Add(sLine);
                        if (strField == "5099")
                        {
                            // Schein mit BSNR gefunden
                            if (strContent != strBSNR)
                            {
                                bScheinFound = false;
                            }
                            else
                            {
                                bScheinFound = true;
                            }
                        }
                    }
                }
            }
            // The trailer group after the last 8000 record is written as at each 8000 above.
            foreach (string s in alPat)
                w.WriteLine(s);
			r.Close();
			w.Close();
			return numLines;
		}

        /// <summary>
        /// Each BSNR pass reads the whole file again, so with two BSNRs and 30 8000 records the
        /// return value is 60.
        /// </summary>
        public int SplitKVDT(string txtFileName, kvdtPseudonymizer parent)
        {
            int numLines = 0;
            alBSnr.Clear();
            BSNRListe(txtFileName, parent);
            foreach (string s in alBSnr)
            {
                numLines += this.SplitKVDTForBSNR(txtFileName, parent, s);
            }
            return numLines;

		}
	}
}
