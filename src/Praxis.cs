/*
 * Holds one practice's details as public mutable fields, most of them strings that default to
 * empty, and offers a reset and a copy. Init returns the scalar fields to their defaults. Copy
 * pushes this instance's values into another instance and appends the hpgs and vbs entries to that
 * target's lists.
 */
using System;
using System.Collections;

namespace KVDT
{
	public class Praxis
	{
		public string strKV = "";

		public DateTime    timeStamp;

		public string strName = "";
		public string strStrasse = "";
		public string strPLZ = "";
		public string strOrt = "";
		public string strSoftware = "";
		public string strTel = "";
		public string strFax = "";

		public bool   hasLK = false;

		public string strKVNR = "";
		public string strJahr = "";
		public string strQuartal = "";

		public string strAerzte = "1";
		public string strHPG = "";

		public ArrayList  hpgs = new ArrayList();
		public ArrayList  vbs = new ArrayList();
		public ArrayList  gewichtung = new ArrayList();
		public string strPraxisArt = "1";
		public string strHPGText = "";
		public int    intFachgruppen = 1;

		public string orderID = "";
		public string fileName = "";
		public bool   abrechnung = false;
		public bool   plausi = false;
		public string strJobFile = "";
		public string strZipFile = "";
		public int intFallGesamt = 0;
		public int intAufschlag = 0;

		/// <summary>
		/// Resets only the scalar fields; timeStamp and the hpgs, vbs and gewichtung lists keep
		/// their contents. The field initializers start abrechnung and plausi as false, but a reset
		/// sets both to true.
		/// </summary>
		public void  Init()
		{
			strKV = "";
			strName = "";
			strStrasse = "";
			strPLZ = "";
			strOrt = "";
			strSoftware = "";
			strTel = "";
			strFax = "";

			hasLK = false;

			strKVNR = "";
			strJahr = "";
			strQuartal = "";

			strAerzte = "1";
			strHPG = "";

			strPraxisArt = "1";
			strHPGText = "";
			strJobFile = "";

			intFachgruppen = 1;

			orderID = "";
			fileName = "";
			abrechnung = true;
			plausi = true;
			strZipFile = "";
			intFallGesamt = 0;
			intAufschlag = 0;
		}

		/// <summary>
		/// Copies into p rather than from it. List entries are added to whatever p already holds,
		/// and gewichtung is not copied.
		/// </summary>
		public void Copy(Praxis p)
		{
			p.strKV = strKV;
			p.timeStamp = timeStamp;
			p.orderID = orderID;
			p.abrechnung = abrechnung;
			p.plausi = plausi;
			p.fileName = fileName;
			p.strJobFile = strJobFile;
			p.strZipFile = strZipFile;
			p.intFallGesamt = intFallGesamt;
			p.strName = strName;
			p.strStrasse = strStrasse;
			p.strPLZ = strPLZ;
			p.strOrt = strOrt;
			p.strSoftware = strSoftware;
			p.strTel = strTel;
			p.strFax = strFax;
			p.hasLK = hasLK;
			p.strPraxisArt = strPraxisArt;
			p.intAufschlag = intAufschlag;
			p.strKVNR = strKVNR;
			p.strJahr = strJahr;
			p.strQuartal = strQuartal;
			p.strAerzte = strAerzte;
			p.strHPG = strHPG;
			p.strHPGText = strHPGText;
			p.intFachgruppen = intFachgruppen;

			// Each entry is cast to string, so a non-string element in hpgs or vbs throws
			// InvalidCastException partway through the copy.
			foreach( object o in hpgs )
			{
				p.hpgs.Add( (string)o );
			}

			foreach( object o in vbs )
			{
				p.vbs.Add( (string)o );
			}
		}
	}
}
