/*
 * Reads and writes service configuration held in two places: smile.ini for database connection
 * details and the extended-log flag, and tblConfig rows keyed by the Code constants below. Typed
 * properties sit on helpers that convert strings to booleans, integers, times and dates, falling
 * back to a default when a value is missing or empty. Given a connection, every tblConfig access
 * reuses it and leaves it open; otherwise each access opens and closes its own. Writing null or
 * empty deletes the row, so the property reads back its default.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace VELRENIA.SmileSvc
{
	public class Settings
	{
		private const string _CodeServiceMachineName	= "ServiceMachineName";
		private const string _CodeExtendedLog			= "ExtendedLog";
		private const string _CodeBackupEnabled			= "Backup Enabled";
		private const string _CodeBackupCount			= "Backup Count";
		private const string _CodeBackupDir				= "Backup Directory";
		private const string _CodeBackupTime			= "Backup Time";
		private const string _CodeBackupDays			= "Backup Days";
		private const string _CodePostCodeVersion		= "Postcode Version";
		private const string _CodePostCodeServiceEnabled	= "Postcode service enabled";
		private const string _CodeRegoCode				= "Rego Code";
		private const string _CodeRegoName				= "Rego Name";
		private const string _CodeSMTPServer			= "SMTP Server";
		private const string _CodeEmailAddress			= "Email Address";
		private const string _CodeEmailName				= "Email Name";
		private const string _CodeSMTPUser				= "SMTP User";
		private const string _CodeSMTPPassword			= "SMTP Password";
		private const string _CodeSMTPPort				= "SMTP Port";
		private const string _CodeEmailServiceEnabled	= "Email service enabled";
		private const string _CodeSMSEnabled			= "SMS Enabled";
		private INI _Ini;
		/// <summary>
		/// Optional connection owned by the caller; when set, GetConnection hands it out and
		/// CloseConnection leaves it open.
		/// </summary>
		private SqlConnection _Connection;

		public Settings()
		{
            // The INI sits in the machine-wide common application data folder, so every account on
            // the machine reads the same file.
            string fileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "smile.ini");

			_Ini = new INI(fileName);
		}

		public Settings(SqlConnection Connection) : this()
		{
			_Connection = Connection;
		}

		public bool BackupEnabled
		{
			get
			{
				// A missing or empty row means backups are on.
				return ReadValueBoolean(_CodeBackupEnabled,true);
			}
			set
			{
				WriteValueBoolean(_CodeBackupEnabled, value);
			}
		}

		public int BackupCount
		{
			get
			{
				return ReadValueInt32(_CodeBackupCount,10);
			}
			set
			{
				WriteValueInt32(_CodeBackupCount, value);
			}
		}

		public string BackupDir
		{
			get
			{
				return ReadValue(_CodeBackupDir,"C:\\images");
			}
            set
			{
				WriteValue(_CodeBackupDir, value);
			}
        }

		public TimeSpan BackupTime
		{
			get
			{
				// Default backup time is 01:00:00, stored as HH:mm:ss text.
				return ReadValueTime(_CodeBackupTime, new TimeSpan(1,0,0));
			}
			set
			{
				WriteValueTime(_CodeBackupTime, value);
			}
		}

		public string BackupDays
		{
			get
			{
				// One character per weekday, indexed by DayOfWeek with Sunday first; TaskBackup
				// skips a day whose character is '0', e.g. "0111110" skips Sunday and Saturday.
				return ReadValue(_CodeBackupDays,"1111111");
			}
			set
			{
				WriteValue(_CodeBackupDays, value);
			}
		}

		public string DatabaseServer
		{
			get
			{
				// Returns an empty string when the key is missing.
				return ReadStringINI("Main", "DefaultServer");
			}
		}

        public string DatabaseInstance
        {
            get
            {
                return ReadStringINI("Main", "DefaultInstance");
            }
        }

		public string DatabaseName
		{
			get
			{
				return ReadStringINI("Main", "DefaultDatabase", "Smile");
			}
		}

		public string DatabaseUser
		{
			get
			{
				return ReadStringINI("Main", "DefaultUser", "SA");
			}
		}

		public string DatabasePassword
		{
			get
			{
				return ReadStringINI("Main", "DefaultPassword", "<db-password>");
			}
		}


		/// <summary>
		/// True if Windows authentication should be used.
		/// </summary>
		public bool DatabaseIntegratedSecurity
		{
			get
			{
				return ReadBoolINI("Main", "DefaultIntegratedSecurity",false);
			}
		}


		private Guid ReadGuidINI(string Section, string Key)
		{
			return ReadGuidINI(Section, Key, Guid.Empty);
		}

		/// <summary>
		/// A missing key yields DefaultValue's text, but unparsable text yields Guid.Empty rather
		/// than DefaultValue.
		/// </summary>
		private Guid ReadGuidINI(string Section, string Key, Guid DefaultValue)
		{
			string	s;


			s = ReadStringINI(Section, Key, DefaultValue.ToString());
			try
			{
				return new Guid(s);
			}
			catch
			{
				return Guid.Empty;
			}
		}

		private void WriteGuidINI(string Section, string Key, Guid Value)
		{
			// Written in the "B" form, a GUID in braces, which new Guid(string) accepts on
			// reading.
			WriteStringINI(Section, Key, Value.ToString("B"));
		}

		/// <summary>
		/// An empty or missing key returns DefaultValue; otherwise the text is split on commas and
		/// each piece converted, e.g. "3,5" gives {3, 5}.
		/// </summary>
		private int[] ReadIntArrayINI(string Section, string Key, int[] DefaultValue)
		{
			string[]	ss;
			string		def;
			int[]		result;
			int			i;


			def = ReadStringINI(Section, Key);
			if (def.Length == 0) 
			{
				return DefaultValue;
			}
			ss = def.Split(',');
			result = new int[ss.Length];
			for (i=0; i<ss.Length; i++) 
			{
				result[i] = VELRENIA.SmileSvc.GT.ToInt32(ss[i]);
			}
			return result;
		}

		/// <summary>
		/// Joins the values with commas and no spaces, the form ReadIntArrayINI splits; an empty
		/// array writes an empty string.
		/// </summary>
		private void WriteIntArrayINI(string Section, string Key, int[] Value)
		{
			string	SaveString;


			SaveString = String.Empty;
			foreach(int i in Value) 
			{
				if (SaveString.Length > 0) 
				{
					SaveString += ",";
				}
				SaveString += i.ToString();
			}
			WriteStringINI(Section, Key, SaveString);
		}

		private int ReadIntINI(string Section, string Key, int DefaultValue)
		{
			return GT.ToInt32(ReadStringINI(Section, Key, DefaultValue.ToString()));
		}

		private void WriteIntINI(string Section, string Key, int Value)
		{
			WriteStringINI(Section, Key, Value.ToString());	
		}

		private bool ReadBoolINI(string Section, string Key)
		{
			return ReadBoolINI(Section, Key, false);
		}

		private bool ReadBoolINI(string Section, string Key, bool DefaultValue)
		{
			return StringToBool(ReadStringINI(Section, Key, BoolToString(DefaultValue)));
		}

		private string ReadStringINI(string Section, string Key)
		{
			return ReadStringINI(Section, Key, String.Empty);
		}

		/// <summary>
		/// An empty INI value counts as missing, so a key cannot be set to an empty string in place
		/// of its default.
		/// </summary>
		private string ReadStringINI(string Section, string Key, string DefaultValue)
		{
			string	Val;


			Val = _Ini.GetIniSetting(Section, Key);


			if (Val.Length == 0)
				return DefaultValue;
			else
				return Val;
		}

		private void WriteBoolINI(string Section, string Key, bool Value)
		{
			WriteStringINI(Section, Key, BoolToString(Value));	
		}

		private void WriteStringINI(string Section, string Key, string Value)
		{
			_Ini.SetIniSetting(Section, Key, Value);
		}

		private void WriteValueDateTime(string Code, DateTime Value)
		{
			// Written as d-MMM-yyyy HH:mm:ss text and read back through DateTime.Parse in
			// ReadValueDateTime.
			WriteValue(Code, Value.ToString("d-MMM-yyyy HH:mm:ss"));
		}
		
		private bool ReadValueBoolean(string Code)
		{
			return ReadValueBoolean(Code, false);
		}

		/// <summary>
		/// Only a missing or empty value gives DefaultValue; text StringToBool does not recognise
		/// gives false even when DefaultValue is true.
		/// </summary>
		private bool ReadValueBoolean(string Code, bool DefaultValue)
		{
			string	Value;


			Value = ReadValue(Code);
			if (Value.Length == 0)
				return DefaultValue;

			return StringToBool(Value);
		}

		private void WriteValueBoolean(string Code, bool Value)
		{
			WriteValue(Code, BoolToString(Value));	
		}

		/// <summary>
		/// The default travels as text through ReadValue, so a missing row is converted back to
		/// DefaultValue.
		/// </summary>
		private int ReadValueInt32(string Code, int DefaultValue)
		{
			return GT.ToInt32(ReadValue(Code, DefaultValue.ToString()));
		}

		private int ReadValueInt32(string Code)
		{
			return ReadValueInt32(Code, 0);
		}

		private string ReadValue(string Code)
		{
			return ReadValue(Code, String.Empty);
		}

		/// <summary>
		/// Uses a parameterised query; no row (null), a NULL column or an empty string all give
		/// DefaultValue, and the finally block closes the connection only when this instance opened
		/// it.
		/// </summary>
		private string ReadValue(string Code, string DefaultValue)
		{
			SqlConnection	Conn;
			string			SQL;
			object			Value;


			Conn = GetConnection();
			try 
			{
				SQL = "SELECT [Value] FROM tblConfig WHERE Code=@Code";
				SqlCommand	cmdMain = new SqlCommand(SQL, Conn);
				cmdMain.Parameters.AddWithValue("@Code", Code);
				Value = cmdMain.ExecuteScalar();
				if ((Value == null) || (Value == System.DBNull.Value)) 
				{
					return DefaultValue;
				}
				cmdMain.Dispose();
				
				string vs = Value.ToString();
				if (vs.Length == 0) 
				{
					return DefaultValue;
				}
				return vs;
			} 
			finally
			{
				CloseConnection(Conn);
			}	
		}


		
		private void WriteValueInt32(string Code, int Value)
		{
			WriteValue(Code, Value.ToString());	
		}

		/// <summary>
		/// A null or empty value deletes the row. Otherwise one batch updates the row if it exists
		/// or inserts it, with Code and Value quoted by GTData.SQLQuote.
		/// </summary>
		private void WriteValue(string Code, string Value)
		{
			SqlConnection	Conn;
			string			SQL;

			Conn = GetConnection();

			if (Value == null || Value == string.Empty)
			{
				SQL = "DELETE FROM tblConfig WHERE Code = " + GTData.SQLQuote(Code);
			}
			else
			{
				SQL = "IF EXISTS(SELECT * FROM tblConfig WHERE Code=" + GTData.SQLQuote(Code) + ")\r\n";
				SQL = SQL + "UPDATE tblConfig SET [Value] = " + GTData.SQLQuote(Value) + " WHERE Code=" + GTData.SQLQuote(Code)+ "\r\n";
				SQL = SQL + "ELSE\r\n";
				SQL = SQL + "INSERT INTO tblConfig (Code, [Value]) VALUES (" + GTData.SQLQuote(Code)+ "," + GTData.SQLQuote(Value) + ")";
			}

			SqlCommand	cmdMain = new SqlCommand(SQL, Conn);
			cmdMain.ExecuteNonQuery();
			cmdMain.Dispose();

			CloseConnection(Conn);
		}

		private DateTime ReadValueDateTime(string Code)
		{
			return ReadValueDateTime(Code, DateTime.MinValue);
		}

		/// <summary>
		/// An empty value gives DefaultValue, but unparsable text gives DateTime.MinValue.
		/// </summary>
		private DateTime ReadValueDateTime(string Code, DateTime DefaultValue)
		{
			string	s;


			s = ReadValue(Code, String.Empty);
			if (s.Length == 0)
				return DefaultValue;
			else
				try
				{
					return DateTime.Parse(s);
				}
				catch
				{
					return DateTime.MinValue;
				}
		}
		
		
		private void WriteValueTime(string Code, TimeSpan Value)
		{
			WriteValue(Code, TimeToString(Value));	
		}

		private TimeSpan ReadValueTime(string Code)
		{
			return ReadValueTime(Code, new TimeSpan(0));
		}

		private TimeSpan ReadValueTime(string Code, TimeSpan DefaultValue)
		{
			string	s;


			s = ReadValue(Code, String.Empty);
			if (s.Length == 0)
				return DefaultValue;
			else
				return TimeFromString(s);
		}

		/// <summary>
		/// Must be paired with CloseConnection so that only connections opened here get closed.
		/// </summary>
		private SqlConnection GetConnection()
		{
			if (_Connection != null)
				return _Connection;
			else
				return GT.NewConnection();
		}

		private void CloseConnection(SqlConnection Connection)
		{
			if (_Connection == null)
				Connection.Close();
		}

		/// <summary>
		/// Ignores case and all spaces, e.g. " y e s " becomes "YES" and reads true; only TRUE,
		/// YES, ON, -1, 1 and T give true, and null, empty or anything else gives false.
		/// </summary>
		private bool StringToBool(string BoolString)
		{
			string	BoolStringU;

			if (BoolString == null)
				return false;

			BoolStringU = BoolString.Trim().ToUpper().Replace(" ","");

			if (BoolStringU.Length == 0)
				return false;
			else
				if ((BoolStringU == "FALSE") || (BoolStringU == "NO") || (BoolStringU == "OFF") || (BoolStringU == "0") || (BoolStringU == "F"))
					return false;
				else
					if ((BoolStringU == "TRUE") || (BoolStringU == "YES") || (BoolStringU == "ON") || (BoolStringU == "-1") || (BoolStringU == "1") || (BoolStringU == "T"))
						return true;
					else
						return false;
		}

		private string BoolToString(bool Value)
		{
			if (Value)
				return "True";
			else
				return "False";
		}

		/// <summary>
		/// Only the Hours, Minutes and Seconds components are written, each as two digits, e.g. 1
		/// hour 5 minutes gives "01:05:00".
		/// </summary>
		private string TimeToString(TimeSpan Value)
		{
			return Value.Hours.ToString("00") + ":" + Value.Minutes.ToString("00") + ":" + Value.Seconds.ToString("00");
		}

		/// <summary>
		/// Needs at least two colon-separated parts: "07:30" gives 7:30:00, "01:05:09" gives
		/// 1:05:09, and "7" gives a zero TimeSpan.
		/// </summary>
		private TimeSpan TimeFromString(string Value)
		{
			TimeSpan	d;
			string[]	s;
			int			h;
			int			m;
			int			ss;


			d = new TimeSpan(0);

			s = Value.Split(':');
			if (s.GetUpperBound(0) > 0)
			{
				h = GT.ToInt32(s[0]);
				m = GT.ToInt32(s[1]);
				if (s.GetUpperBound(0) > 1)
					ss = GT.ToInt32(s[2]);
				else
					ss = 0;
				d = new TimeSpan(h,m,ss);
			}
			return d;
		}

		public bool SMSEnabled
		{
			get
			{
				// A missing row means SMS sending is on.
				return ReadValueBoolean(_CodeSMSEnabled,true);
			}
			set
			{
				WriteValueBoolean(_CodeSMSEnabled, value);
			}
		}


		public string SMTPServer
		{
			get 
			{	
				return ReadValue(_CodeSMTPServer);

			}
			set 
			{ 
				WriteValue(_CodeSMTPServer, value);
				
			}
		}


		public string SMTPUser
		{
			get 
			{ 
				return ReadValue(_CodeSMTPUser);
			}
			set 
			{ 
				WriteValue(_CodeSMTPUser, value);
				
			}
		}


		public string SMTPPassword
		{
			get 
			{ 
				return ReadValue(_CodeSMTPPassword);
			}
			set 
			{ 
				WriteValue(_CodeSMTPPassword, value);
				
			}
		}


		public int SMTPPort
		{
			get 
			{ 
				// Defaults to port 25 when no row exists.
				return ReadValueInt32(_CodeSMTPPort,25);
			}
			set 
			{ 
				WriteValueInt32(_CodeSMTPPort, value);
				
			}
		}

		public string EmailName
		{
			get 
			{ 
				return ReadValue(_CodeEmailName);
			}
			set 
			{ 
				WriteValue(_CodeEmailName, value);
				
			}
		}

		public string EmailAddress
		{
			get 
			{ 
				return ReadValue(_CodeEmailAddress);
			}
			set 
			{ 
				WriteValue(_CodeEmailAddress, value);
				
			}
		}

		public bool EmailServiceEnabled
		{
			get 
			{ 
				// Unlike the other service switches, email defaults to off when no row exists.
				return ReadValueBoolean(_CodeEmailServiceEnabled);
			}
			set 
			{ 
				WriteValueBoolean(_CodeEmailServiceEnabled, value);
				
			}
		}

		public int PostCodeVersion
		{
			get
			{
				// PostcodeUpdater sends this to the web service and replaces it only after a
				// committed update; a missing row reads as 0.
				return ReadValueInt32(_CodePostCodeVersion);
			}
			set
			{
				WriteValueInt32(_CodePostCodeVersion, value);
			}
		}

		public bool PostcodeServiceEnabled
		{
			get
			{
				return ReadValueBoolean(_CodePostCodeServiceEnabled,true);
			}
			set
			{
				WriteValueBoolean(_CodePostCodeServiceEnabled, value);
			}
		}

		internal string RegoCode
		{
			get
			{
				return ReadValue(_CodeRegoCode);
			}
			set
			{
				WriteValue(_CodeRegoCode, value);
				
			}
		}

		internal string RegoName
		{
			get
			{
				return ReadValue(_CodeRegoName);
			}
			set
			{
				WriteValue(_CodeRegoName, value);
				
			}
		}

		public string ServiceMachineName
		{
			get
			{
				return ReadValue(_CodeServiceMachineName);
			}
			set
			{
				WriteValue(_CodeServiceMachineName, value);
			}
		}

		public bool ExtendedServiceLog
		{
			get
			{
				// Kept in the INI's Main section rather than tblConfig, so it works without a
				// database connection.
				return ReadBoolINI("Main", _CodeExtendedLog);
			}
			set
			{
				WriteBoolINI("Main", _CodeExtendedLog, value);
			}
		}



	}
}
