using System;
using System.Globalization;

namespace ReplayClasses
{
	/// <summary>
	/// Class definition for CExtDandT class.
	/// Contains overidden methods and operator.
	/// Class encapsulates a 14 character date and time
	/// stored as a string.
	/// </summary>
	public class CExtDandT
	{
		/// <summary>
		/// The 14 character date and time string.
		/// </summary>
		private string m_sExtDandT;

		/// <summary>
		/// Year as a string 4 digits
		/// </summary>
		private string m_sYear;
		/// <summary>
		/// Month as a string 2 digits
		/// </summary>
		private string m_sMonth;
		/// <summary>
		/// Day as a string 2 digits
		/// </summary>
		private string m_sDay;
		/// <summary>
		/// Hours as a string 2 digits
		/// </summary>
		private string m_sHours;
		/// <summary>
		/// Minutes as a string 2 digits
		/// </summary>
		private string m_sMinutes;
		/// <summary>
		/// Seconds as a string 2 digits
		/// </summary>
		private string m_sSeconds;
		/// <summary>
		/// Hundreths as a string 2 digits
		/// </summary>
		private string m_sHundredths;

		/// <summary>
		/// Current culture info.
		/// </summary>
		private CultureInfo m_CultureInfo;

		/// <summary>
		/// Length of a 2036 or 2037 ExtDandT.
		/// </summary>
		public const int EXTDANDT_LEN = 16;

		/// <summary>
		/// Date and Time format string.
		/// </summary>
		private const string DT_FMT = "{0:00} {1} {2:0000} {3:00}:{4:00}:{5:00}";
		/// <summary>
		/// Date and Time format string.
		/// </summary>
		private const string HIGHPRECISION_DT_FMT = "{0:00} {1} {2:0000} {3:00}:{4:00}:{5:00}.{6:0}";

		/// <summary>
		/// Property to Get the Raw ExtDandT string.
		/// </summary>
		public string RawExtDAndTString
		{
			get { return m_sExtDandT; }
		}

		/// <summary>
		/// Property to GET/SET the year value.
		/// </summary>
		public string Year
		{
			get { return m_sYear; }
			set { m_sYear = value; }
		}

		/// <summary>
		/// Property to GET/SET the month value.
		/// </summary>
		public string Month
		{
			get { return m_sMonth; }
			set { m_sMonth = value; }
		}

		/// <summary>
		/// Property to GET/SET the day value.
		/// </summary>
		public string Day
		{
			get { return m_sDay; }
			set { m_sDay = value; }
		}

		/// <summary>
		/// Property to GET/SET the hours value.
		/// </summary>
		public string Hours
		{
			get { return m_sHours; }
			set { m_sHours = value; }
		}

		/// <summary>
		/// Property to GET/SET the Minutes value.
		/// </summary>
		public string Minutes
		{
			get { return m_sMinutes; }
			set { m_sMinutes = value; }
		}

		/// <summary>
		/// Property to GET/SET the seconds value.
		/// </summary>
		public string Seconds
		{
			get { return m_sSeconds; }
			set { m_sSeconds = value; }
		}

		/// <summary>
		/// Property to GET/SET the hundreths value.
		/// </summary>
		public string Hundreths
		{
			get { return m_sHundredths; }
			set { m_sHundredths = value; }
		}

		/// <summary>
		/// Constructor for the class.
		/// </summary>
		/// <param name="sExtDandT">ExtDandT value to store.</param>
		public CExtDandT(string sExtDandT)
		{
			SetString(sExtDandT);
		}

		/// <summary>
		/// Another constructor for the class.
		/// </summary>
		/// <param name="dateTime">The date to build the object with.</param>
		public CExtDandT(DateTime dateTime)
		{
			ReinitialiseExtDandT(dateTime);
			ReconstructRawString();
		}

		/// <summary>
		/// Copies from the source into itself.  Raw string is copied.
		/// </summary>
		/// <param name="srcExtDAndT"></param>
		public void Copy(CExtDandT srcExtDAndT)
		{
			SetString(srcExtDAndT.RawExtDAndTString);
		}

		/// <summary>
		/// Sets the ExtDandT string.  Give string to the object, splits into requires string parts. 
		/// </summary>
		/// <param name="sExtDandT">The 2036 or 2037 date and time string.</param>
		public void SetString(string sExtDandT)
		{
			m_sExtDandT = sExtDandT;
			m_sExtDandT = m_sExtDandT.Replace("\0", "");
			SplitString();
		}

		/// <summary>
		/// Splits the ExtDandT string, generates the seperate strings.
		/// </summary>
		private void SplitString()
		{
			if (m_sExtDandT.Length == EXTDANDT_LEN)
			{
				m_sYear = m_sExtDandT.Substring(0, 4);
				m_sMonth = m_sExtDandT.Substring(4, 2);
				m_sDay = m_sExtDandT.Substring(6, 2);
				m_sHours = m_sExtDandT.Substring(8, 2);
				m_sMinutes = m_sExtDandT.Substring(10, 2);
				m_sSeconds = m_sExtDandT.Substring(12, 2);
				m_sHundredths = m_sExtDandT.Substring(14, 2);
			}
		}

		/// <summary>
		/// Rebuilds the full 16 character date and time string. 
		/// </summary>
		public void ReconstructRawString()
		{
			if (m_sYear.Length == 4 &&
				m_sMonth.Length == 2 &&
				m_sDay.Length == 2 &&
				m_sHours.Length == 2 &&
				m_sMinutes.Length == 2 &&
				m_sSeconds.Length == 2 &&
				m_sHundredths.Length == 2)
			{
				m_sExtDandT = m_sYear + m_sMonth + m_sDay +
							m_sHours + m_sMinutes + m_sSeconds +
							m_sHundredths;
			}
		}

		/// <summary>
		/// Checks that the datetime object is formatted correctly(contents wise).
		/// </summary>
		/// <returns>True if OK.</returns>
		public bool IsExtDandTSet()
		{
			bool bSet = true;

			if (m_sYear == "" || m_sMonth == "" || m_sDay == "" ||
				m_sHours == "" || m_sMinutes == "" || m_sSeconds == "" || m_sHundredths == "")
			{
				bSet = false;
			}
			else if (Convert.ToInt32(m_sYear) > 9999 ||
					Convert.ToInt32(m_sYear) < 1970 ||
					Convert.ToInt32(m_sMonth) > 12 ||
					Convert.ToInt32(m_sMonth) < 1 ||
					Convert.ToInt32(m_sDay) > GetDaysInMonth() ||
					Convert.ToInt32(m_sDay) < 1 ||
					Convert.ToInt32(m_sHours) > 23 ||
					Convert.ToInt32(m_sHours) < 0 ||
					Convert.ToInt32(m_sMinutes) > 59 ||
					Convert.ToInt32(m_sMinutes) < 0 ||
					Convert.ToInt32(m_sSeconds) > 59 ||
					Convert.ToInt32(m_sSeconds) < 0 ||
					Convert.ToInt32(m_sHundredths) > 99 ||
					Convert.ToInt32(m_sHundredths) < 0)
			{
				bSet = false;
			}


			return bSet;
		}

		/// <summary>
		/// Days in month, from datetime object being used.
		/// </summary>
		/// <returns></returns>
		private int GetDaysInMonth()
		{
			int iDays = 0;
			switch (Convert.ToInt32(m_sMonth))
			{
				case 1:
				case 3:
				case 5:
				case 7:
				case 8:
				case 10:
				case 12:
					iDays = 31;
					break;
				case 2:
					if (DateTime.IsLeapYear(Convert.ToInt32(m_sYear)))
					{
						iDays = 29;
					}
					else
					{
						iDays = 28;
					}
					break;
				default:
					iDays = 30;
					break;
			}
			return iDays;
		}

		/// <summary>
		/// Returns a formatted string.  Dependent on if it will be used in audiofinder,
		/// or web information panels, or listen page.
		/// </summary>
		/// <param name="bAudioFinder">True if for audiofinder</param>
		/// <returns>String formatted as per required</returns>
		public string GetFormattedString(bool bAudioFinder)
		{
			string sDandT = "";

			if (bAudioFinder)
			{
				sDandT = 
					m_sYear + "-" + 
					m_sMonth + "-" + 
					m_sDay + " " + 
					m_sHours + ":" + 
					m_sMinutes + ":" + 
					m_sSeconds + "." + 
					m_sHundredths + "0";
			}
			else
			{
				DateTime oDateTime = new DateTime(
							Convert.ToInt32(m_sYear), 
							Convert.ToInt32(m_sMonth),
							Convert.ToInt32(m_sDay));

				//get the abbreviated month name, if culture 
				//information available use it.
				string strMonthName;
				if (m_CultureInfo != null)
				{
					strMonthName = oDateTime.ToString("MMM", m_CultureInfo);
				}
				else
				{
					strMonthName = oDateTime.ToString("MMM");
				}

				sDandT = String.Format(DT_FMT,
					m_sDay,
					strMonthName,
					m_sYear,
					m_sHours,
					m_sMinutes,
					m_sSeconds);
			}
			return sDandT;
		}

		/// <summary>
		/// Returns a formatted string.  Dependent on if it will be used in audiofinder,
		/// or web information panels, or listen page.
		/// </summary>
		/// <param name="bAudioFinder">True if for audiofinder.</param>
		/// <param name="bHighPrecision">Includes the hundreths into the string.</param>
		/// <returns>String formatted as per required</returns>
		public string GetFormattedString(bool bAudioFinder, bool bHighPrecision)
		{
			string sDandT="";

			if (bAudioFinder)
			{
				sDandT = 
					m_sYear + "-" + 
					m_sMonth + "-" + 
					m_sDay + " " + 
					m_sHours + ":" + 
					m_sMinutes + ":" + 
					m_sSeconds + "." + 
					m_sHundredths + "0";
			}
			else
			{
				DateTime oDateTime = new DateTime(
							Convert.ToInt32(m_sYear), 
							Convert.ToInt32(m_sMonth),
							Convert.ToInt32(m_sDay));

				//get the abbreviated month name, if culture 
				//information available use it.
				string strMonthName;
				if (m_CultureInfo != null)
				{
					strMonthName = oDateTime.ToString("MMM", m_CultureInfo);
				}
				else
				{
					strMonthName = oDateTime.ToString("MMM");
				}

				if (bHighPrecision)
				{
					sDandT = GetHighPrecisionDateTimeString(strMonthName);
				}
				else
				{
					sDandT = String.Format(DT_FMT,
						m_sDay,
						strMonthName,
						m_sYear,
						m_sHours,
						m_sMinutes,
						m_sSeconds);
				}
				
			}
			return sDandT;
		}

		/// <summary>
		/// Writes the object to a string.
		/// </summary>
		/// <returns>String representing the object.</returns>
		public override string ToString()
		{
			return GetFormattedString(false, true);
		}

		/// <summary>
		/// Format the output string with or without highprecision hundreths.
		/// </summary>
		/// <param name="sMonthName">Month name for the given date.</param>
		/// <returns>Formated string with or without high precision.</returns>
		private string GetHighPrecisionDateTimeString(string sMonthName)
		{
			DateTime oDateTime = GetDateTimeObject(false);

			//remove the milliseconds
			int iMilli = oDateTime.Millisecond;
			oDateTime = oDateTime.AddMilliseconds(-iMilli);

			if (iMilli >= 950)
			{
				oDateTime = oDateTime.AddSeconds(1);
			}
			else
			{
				iMilli = (int)(Math.Round((double) iMilli / (double) 100, 0) * 100);
				oDateTime = oDateTime.AddMilliseconds(iMilli);
			}

			//rounding may move into the next month
			if (oDateTime.Month != Convert.ToInt32(m_sMonth))
			{
				sMonthName = oDateTime.ToString("MMM", m_CultureInfo ?? CultureInfo.CurrentCulture);
			}

			ReinitialiseExtDandT(oDateTime);
			ReconstructRawString();

			return String.Format(HIGHPRECISION_DT_FMT,
				m_sDay,
				sMonthName,
				m_sYear,
				m_sHours,
				m_sMinutes,
				m_sSeconds,
				m_sHundredths.Substring(0, 1));
			
		}

		/// <summary>
		/// Resync the object with the system datetime object.
		/// </summary>
		/// <param name="dt"></param>
		private void ReinitialiseExtDandT(DateTime dt)
		{
			Year = String.Format("{0:0000}", dt.Year);
			Month = String.Format("{0:00}", dt.Month);
			Day = String.Format("{0:00}", dt.Day);
			Hours = String.Format("{0:00}", dt.Hour);
			Minutes = String.Format("{0:00}", dt.Minute);
			Seconds = String.Format("{0:00}", dt.Second);
			Hundreths = String.Format("{0:00}", dt.Millisecond/10);
		}

		/// <summary>
		/// Gets the object date as a DateTime object.
		/// </summary>
		/// <param name="bIgnoreHundredths">True if ignore the hundreths.</param>
		/// <returns>Date as a DateTime object.</returns>
		public DateTime GetDateTimeObject(bool bIgnoreHundredths)
		{
			int iHundredths = 0;
			if (!bIgnoreHundredths)
			{
				iHundredths = Convert.ToInt32(m_sHundredths) * 10;
			}
			return new DateTime(
				Convert.ToInt32(m_sYear),
				Convert.ToInt32(m_sMonth),
				Convert.ToInt32(m_sDay),
				Convert.ToInt32(m_sHours),
				Convert.ToInt32(m_sMinutes),
				Convert.ToInt32(m_sSeconds),
				iHundredths);
		}

		/// <summary>
		/// The difference between the objects, in seconds.
		/// </summary>
		/// <param name="oCExtDandT">The object being compared.</param>
		/// <param name="bIgnoreHundredths">True if ingore hundreths.</param>
		/// <returns>The difference between the two objects.</returns>
		public int Difference(CExtDandT oCExtDandT, bool bIgnoreHundredths)
		{
			int iDiff=0;
			if (oCExtDandT.IsExtDandTSet())
			{
				//get the objects date times and compare
				DateTime oDateTime = oCExtDandT.GetDateTimeObject(bIgnoreHundredths);
				if (IsExtDandTSet())
				{
					DateTime thisDateTime = GetDateTimeObject(bIgnoreHundredths);
					iDiff = (int) Math.Round(oDateTime.Subtract(thisDateTime).TotalSeconds, 0);
				}
			}
			return iDiff;
		}

		/// <summary>
		/// The difference between the objects, includes the hundreths.
		/// </summary>
		/// <param name="oCExtDandT">The object being compared.</param>
		/// <returns>The difference between the two objects in milliseconds.</returns>
		public long Difference(CExtDandT oCExtDandT)
		{
			long iDiff=0;
			if (oCExtDandT.IsExtDandTSet())
			{
				//get the objects date times and compare
				DateTime oDateTime = oCExtDandT.GetDateTimeObject(false);
				if (IsExtDandTSet())
				{
					DateTime thisDateTime = GetDateTimeObject(false);
					iDiff = (long) Math.Round(oDateTime.Subtract(thisDateTime).TotalMilliseconds, 0);
				}
			}
			return iDiff;
		}

		/// <summary>
		/// Gets the hundreths as an integer.
		/// </summary>
		/// <returns>Hundreths as an integer.</returns>
		public int GetHundredths()
		{
			return Convert.ToInt32(m_sHundredths);
		}

		/// <summary>
		/// Sets the culture info 4 formatting.
		/// </summary>
		/// <param name="culture">The culture to use when formatting.</param>
		public void SetCulture(CultureInfo culture)
		{
			m_CultureInfo = culture;
		}

		/// <summary>
		/// Overloaded operator, compares this the other.
		/// </summary>
		/// <param name="leftDate">Left CExtDandT object.</param>
		/// <param name="rightDate">Right CExtDandT object.</param>
		/// <returns>true if less than</returns>
		public static bool operator <(CExtDandT leftDate, CExtDandT rightDate)
		{
			bool bResult = false;
			if (leftDate != null && rightDate != null)
			{
				if (leftDate.Difference(rightDate) > 0)
				{
					bResult = true;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Overloaded operator, compares this to the other.
		/// </summary>
		/// <param name="leftDate">Left CExtDandT object.</param>
		/// <param name="rightDate">Right CExtDandT object.</param>
		/// <returns>true if greater than</returns>
		public static bool operator >(CExtDandT leftDate, CExtDandT rightDate)
		{
			bool bResult = false;
			if (leftDate != null && rightDate != null)
			{
				if (leftDate.Difference(rightDate) < 0)
				{
					bResult = true;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Overloaded operator, compares this to the other.
		/// </summary>
		/// <param name="leftDate">Left CExtDandT object.</param>
		/// <param name="rightDate">Right CExtDandT object.</param>
		/// <returns>true if less than and equal</returns>
		public static bool operator <=(CExtDandT leftDate, CExtDandT rightDate)
		{
			bool bResult = false;
			if (leftDate != null && rightDate != null)
			{
				if (leftDate.Difference(rightDate) >= 0)
				{
					bResult = true;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Overloaded operator, compares this to the other.
		/// </summary>
		/// <param name="leftDate">Left CExtDandT object.</param>
		/// <param name="rightDate">Right CExtDandT object.</param>
		/// <returns>true if greater than and equal</returns>
		public static bool operator >=(CExtDandT leftDate, CExtDandT rightDate)
		{
			bool bResult = false;
			if (leftDate != null && rightDate != null)
			{
				if (leftDate.Difference(rightDate) <= 0)
				{
					bResult = true;
				}
			}
			return bResult;
		}

		/// <summary>
		/// Overloaded operator - subtracts the right date from the left.
		/// </summary>
		/// <param name="leftDate">Left CExtDandT object.</param>
		/// <param name="rightDate">Right CExtDandT object.</param>
		/// <returns>Difference between the two objects in milliseconds.</returns>
		public static long operator -(CExtDandT leftDate, CExtDandT rightDate)
		{
			long iDiff = 0;
			if (leftDate > rightDate)
			{
				iDiff = rightDate.Difference(leftDate);
			}
			
			return iDiff;
		}
		
		/// <summary>
		/// Subtracts the milliseconds from the date.
		/// </summary>
		/// <param name="leftDate">The ExtDAndT object.</param>
		/// <param name="iSubtractMilliSecs">Int value to minus from ExtDandT.</param>
		/// <returns>New ExtDandT object.</returns>
		public static CExtDandT operator -(CExtDandT leftDate, long iSubtractMilliSecs)
		{
			CExtDandT oNewStart = new CExtDandT(leftDate.RawExtDAndTString);
			DateTime oDateTime = leftDate.GetDateTimeObject(false);
			TimeSpan oDiff = new TimeSpan(0, 0, 0, 0, (int) Math.Abs(iSubtractMilliSecs));
			if (iSubtractMilliSecs  < 0)
			{
				oDateTime = oDateTime.Add(oDiff);
			}
			else
			{
				oDateTime = oDateTime.Subtract(oDiff);
			}

			oNewStart.Year = Convert.ToString(oDateTime.Year);
			oNewStart.Month = Convert.ToString(oDateTime.Month).PadLeft(2, '0');
			oNewStart.Day = Convert.ToString(oDateTime.Day).PadLeft(2, '0');
			oNewStart.Hours = Convert.ToString(oDateTime.Hour).PadLeft(2, '0');
			oNewStart.Minutes = Convert.ToString(oDateTime.Minute).PadLeft(2, '0');
			oNewStart.Seconds = Convert.ToString(oDateTime.Second).PadLeft(2, '0');
			oNewStart.Hundreths = Convert.ToString(oDateTime.Millisecond/10).PadLeft(2, '0');

			oNewStart.ReconstructRawString();

			CExtDandT oNewDAndT = new CExtDandT(oNewStart.RawExtDAndTString);

			return oNewDAndT;
		}

		/// <summary>
		/// Adds the milliseconds to the date.
		/// </summary>
		/// <param name="leftDate">The ExtDAndT object.</param>
		/// <param name="iAddMilliSecs">Int value to add from ExtDandT.</param>
		/// <returns>New ExtDandT object.</returns>
		public static CExtDandT operator +(CExtDandT leftDate, long iAddMilliSecs)
		{
			CExtDandT oNewStart = new CExtDandT(leftDate.RawExtDAndTString);
			DateTime oDateTime = leftDate.GetDateTimeObject(false);
			TimeSpan oDiff = new TimeSpan(0, 0, 0, 0, (int) Math.Abs(iAddMilliSecs));
			if (iAddMilliSecs  < 0)
			{
				oDateTime = oDateTime.Subtract(oDiff);
			}
			else
			{
				oDateTime = oDateTime.Add(oDiff);
			}

			oNewStart.Year = Convert.ToString(oDateTime.Year);
			oNewStart.Month = Convert.ToString(oDateTime.Month).PadLeft(2, '0');
			oNewStart.Day = Convert.ToString(oDateTime.Day).PadLeft(2, '0');
			oNewStart.Hours = Convert.ToString(oDateTime.Hour).PadLeft(2, '0');
			oNewStart.Minutes = Convert.ToString(oDateTime.Minute).PadLeft(2, '0');
			oNewStart.Seconds = Convert.ToString(oDateTime.Second).PadLeft(2, '0');
			oNewStart.Hundreths = Convert.ToString(oDateTime.Millisecond/10).PadLeft(2, '0');

			oNewStart.ReconstructRawString();

			CExtDandT oNewDAndT = new CExtDandT(oNewStart.RawExtDAndTString);

			return oNewDAndT;
		}

	}
}
