/*
 * Wraps the spPostCodeUpdate stored procedure as one command whose parameters are built once and
 * refilled on each call. The constructor binds the command to a connection and transaction owned
 * by the caller. UpdatePostCode sets all seven parameters and executes. Dispose releases only the
 * command, leaving the connection and transaction to the caller.
 */
using System.Data;
using System.Data.SqlClient;
using System;

namespace VELRENIA.SmileSvc
{
	public class SPPostCodeUpdate : System.IDisposable
	{
		private SqlCommand 	mcmdMain;
		private SqlParameter	mprmID;
		private SqlParameter	mprmPostCode;
		private SqlParameter	mprmSuburb;
		private SqlParameter	mprmStateCode;
		private SqlParameter	mprmStateName;
		private SqlParameter	mprmCategory;
		private SqlParameter	mprmDeleted;


		public SPPostCodeUpdate(SqlConnection Connection, SqlTransaction Transaction)
		{
			mcmdMain = new SqlCommand("spPostCodeUpdate", Connection, Transaction);
			mcmdMain.CommandType = CommandType.StoredProcedure;
			mprmID = mcmdMain.Parameters.Add("@ID", SqlDbType.Int);
			// The declared sizes cap how much of each string is sent: 4 characters for the
			// postcode, 8 for the state code and 50 for the others.
			mprmPostCode = mcmdMain.Parameters.Add("@PostCode", SqlDbType.NVarChar, 4);
			mprmSuburb = mcmdMain.Parameters.Add("@Suburb", SqlDbType.NVarChar, 50);
			mprmStateCode = mcmdMain.Parameters.Add("@StateCode", SqlDbType.NVarChar, 8);
			mprmStateName = mcmdMain.Parameters.Add("@StateName", SqlDbType.NVarChar, 50);
			mprmCategory = mcmdMain.Parameters.Add("@Category", SqlDbType.NVarChar, 50);
			mprmDeleted = mcmdMain.Parameters.Add("@Deleted", SqlDbType.Bit);
		}

		public void UpdatePostCode(int ID, string PostCode, string Suburb, string StateCode, string StateName, string Category, bool Deleted)
		{
			mprmID.Value = ID;
			mprmPostCode.Value = PostCode;
			mprmSuburb.Value = Suburb;
			mprmStateCode.Value = StateCode;
			mprmStateName.Value = StateName;
			mprmCategory.Value = Category;
			// @Deleted is a Bit, so the flag is sent as 1 or 0.
			mprmDeleted.Value = Deleted ? 1 : 0;

			mcmdMain.ExecuteNonQuery();
		}

		public void Dispose()
		{
			mcmdMain.Dispose();
		}
	}
}
