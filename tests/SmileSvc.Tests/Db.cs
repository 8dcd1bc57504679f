/*
 * Reaches the service's database through its own connection code, and resolves paths into the run
 * folder where the tests read output.
 */
using System.Data.SqlClient;
using System.IO;

namespace VELRENIA.SmileSvc.Tests
{
	/// <summary>
	/// The tests' way into the stand-ins' database and files, through the service's own settings.
	/// </summary>
	static class Db
	{
		public static string RunPath(string Name)
		{
			// The path is resolved five levels up from the process's current directory, not from
			// the assembly's location.
			return Path.GetFullPath(Path.Combine("..", "..", "..", "..", "..", "run", Name));
		}

		public static void Execute(string SQL)
		{
			GTData.ExecuteSQL(SQL);
		}

		public static object Scalar(string SQL)
		{
			using (SqlConnection conn = GT.NewConnection())
			using (SqlCommand cmd = new SqlCommand(SQL, conn))
			{
				return cmd.ExecuteScalar();
			}
		}

		public static int AddMessage(enumMessageFolder Folder, enumMessageType Type, string To, string Subject)
		{
			Execute("INSERT INTO tblMessage (MessageFolderID, MessageTypeID, MessagePriorityID, [From], [To], Subject, Body) VALUES ("
				+ (int)Folder + ", " + (int)Type + ", 0, 'clinic@example.com', " + GTData.SQLQuote(To) + ", "
				+ GTData.SQLQuote(Subject) + ", " + GTData.SQLQuote("Body of " + Subject) + ")");
			// MAX(ID) is the new row only if nothing else inserts at the same moment; the assembly
			// runs its tests one at a time.
			return GT.ToInt32(Scalar("SELECT MAX(ID) FROM tblMessage"));
		}

		public static int Message(int ID, string Column)
		{
			// Column is spliced into the SQL unquoted, so callers must pass a bare column name.
			return GT.ToInt32(Scalar("SELECT " + Column + " FROM tblMessage WHERE ID = " + ID));
		}
	}
}
