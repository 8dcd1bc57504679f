/*
 * Sends queued messages stored in tblMessage. EmailSend loads due email rows from the outbox and
 * writes each row's attachments to temporary files. It then sends an Email for the row and either
 * moves the row to sent items or pushes its retry time back. SMSSend marks each outbox SMS row as
 * sent and hands it to the web service client. The MoveMessageToFolder overloads differ only in
 * connection use: one runs on the caller's connection, the others open their own through GTData.
 */
using System;
using System.Web.Mail;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using VELRENIA.SmileSvc.Gorgeous;

namespace VELRENIA.SmileSvc {
    /// <summary>
    /// Summary description for MessageCentre.
    /// </summary>
    public class MessageCentre {

        public MessageCentre() {
        }

        /// <summary>
        /// SMTP settings are read from the database once per run. The whole result set is loaded
        /// before the loop, so the same connection can run each row's attachment read and status
        /// update.
        /// </summary>
        public static void EmailSend(SqlConnection Connection) {
            Settings Settings = new Settings(Connection);
            string SmtpServer = Settings.SMTPServer;
            string SmtpUser = Settings.SMTPUser;
            string SmtpPassword = Settings.SMTPPassword;
            int SmtpPort = Settings.SMTPPort;

            string SQL = "SELECT * FROM tblMessage";
            SQL = SQL + " WHERE MessageFolderID = " + ((int)enumMessageFolder.Outbox).ToString();
            SQL = SQL + " AND MessageTypeID = " + ((int)enumMessageType.Email).ToString();
            // Leaves out rows whose retry time is still ahead or that have failed ten times. This
            // also keeps the count passed to IncRetryCount between 0 and 9.
            SQL = SQL + " AND (RetryDateTime IS NULL OR RetryDateTime < GETDATE())";
            SQL = SQL + " AND (RetryCount IS NULL OR RetryCount < 10)";
            DataTable dt = GTData.GetDataTable(SQL, Connection);
            foreach (DataRow row in dt.Rows) {
                int ID = (int)row["ID"];

                Email MM = new Email();
                MM.SetFrom(row["From"].ToString());
                // Each column is added as one entry, so a NULL or empty CC or BCC column becomes
                // an empty header string after flattening.
                MM.AddToAddress(row["To"].ToString());
                MM.AddCcAddress(row["CC"].ToString());
                MM.AddBccAddress(row["BCC"].ToString());
                MM.Subject = row["Subject"].ToString();
                MM.Body = row["Body"].ToString();
                MM.Priority = (MailPriority)row["MessagePriorityID"];

                EmailAddAttachments(Connection, MM, ID);

                MM.SmtpServer = SmtpServer;
                MM.SmtpPassword = SmtpPassword;
                MM.SmtpUser = SmtpUser;
                int RetryCount = GT.ToInt32(row["RetryCount"]);

                // A port setting of 0 keeps the Email default of 25.
                if (SmtpPort != 0) {
                    MM.SmtpPort = SmtpPort;
                }

                bool Failure = false;

                try {
                    MM.Send();
                } catch {
                    IncRetryCount(Connection, ID, RetryCount);
                    Failure = true;
                }
                if (!Failure) {
                    MoveMessageToFolder(Connection, ID, enumMessageFolder.SentItems);
                }
            }
        }


        /// <summary>
        /// Writes each attachment's bytes under a new GUID folder in the temp directory, with one
        /// subfolder per attachment ID so that equal names cannot collide. Each path is registered
        /// on the Email, and the files must remain until Send reads them. Rows come in descending
        /// ID order, which is the order the attachments are added.
        /// </summary>
        private static void EmailAddAttachments(SqlConnection Connection, Email MM, int ID) {
            string SQL = "SELECT * FROM tblMessageAttachment WHERE [MessageID] = " + ID.ToString();
            SQL = SQL + " ORDER BY ID DESC";

            SqlCommand cmd = new SqlCommand(SQL, Connection);
            SqlDataReader reader = cmd.ExecuteReader();
            try {
                if (reader.HasRows) {
                    string TempPath = System.IO.Path.GetTempPath();
                    Guid g = Guid.NewGuid();
                    TempPath = System.IO.Path.Combine(TempPath, g.ToString());

                    System.IO.Directory.CreateDirectory(TempPath);

                    while (reader.Read()) {
                        // GetFileName drops any directory part of the stored name, and the prefix
                        // check rejects anything that still resolves outside the GUID folder. For
                        // example, a name of .. resolves to the GUID folder itself, which lacks
                        // the trailing separator, so it throws.
                        string FileName = System.IO.Path.GetFileName(reader["Name"].ToString());
                        string FullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(TempPath, reader["ID"].ToString(), FileName));
                        string BasePath = System.IO.Path.GetFullPath(TempPath) + System.IO.Path.DirectorySeparatorChar;
                        if (!FullPath.StartsWith(BasePath, StringComparison.OrdinalIgnoreCase)) {
                            throw new IOException("Invalid attachment file name: " + reader["Name"].ToString());
                        }
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FullPath));
                        // CreateNew throws if the file already exists, and a NULL Data column
                        // fails the byte[] cast below.
                        FileStream fs = new FileStream(FullPath, FileMode.CreateNew);
                        byte[] b = (byte[])reader["Data"];
                        fs.Write(b, 0, b.Length);
                        fs.Flush();
                        fs.Close();
                        MM.AddAttachment(FullPath);
                    }
                }
            } finally {
                reader.Close();
            }
            cmd.Dispose();
        }

        /// <summary>
        /// Backoff is in minutes, indexed by the count before this failure. A first failure (NULL
        /// count, read as 0) stores 1 and waits 5 minutes. The tenth failure stores 10, which
        /// EmailSend's filter then never selects again. DATEADD with n adds minutes.
        /// </summary>
        private static void IncRetryCount(SqlConnection Connection, int MessageID, int CurrentCount) {
            int[] Backoff = new int[] { 5, 5, 10, 30, 30, 60, 6 * 60, 12 * 60, 24 * 60, 24 * 60 };

            string SQL = "UPDATE tblMessage SET RetryCount = " + (CurrentCount + 1).ToString();
            SQL = SQL + ", RetryDateTime = DATEADD(n, " + Backoff[CurrentCount].ToString() + ", GETDATE())";
            SQL = SQL + " WHERE tblMessage.ID = " + MessageID.ToString();

            GTData.ExecuteSQL(SQL, Connection);
        }

        public static void MoveMessageToFolder(SqlConnection Connection, int MessageID, enumMessageFolder FolderID) {
            string SQL = "UPDATE tblMessage SET MessageFolderID = " + ((int)FolderID).ToString();
            SQL = SQL + " WHERE [ID] = " + MessageID.ToString();
            GTData.ExecuteSQL(SQL, Connection);
        }

        /// <summary>
        /// Keeps a reader open on its own connection for the whole loop, so each row's folder
        /// update goes through the overload that opens a separate connection. The web service
        /// client is created only when there are rows.
        /// </summary>
        public static void SMSSend() {

            SqlConnection cnn = GT.NewConnection();
            Settings Settings = new Settings(cnn);
            string RegoCode = Settings.RegoCode;

            string SQL = "SELECT ID, [To], Body, [From] FROM tblMessage WHERE MessageTypeID = " + ((int)enumMessageType.SMS).ToString() +
              " AND MessageFolderID = " + ((int)enumMessageFolder.Outbox).ToString();
            SqlCommand cmd = new SqlCommand(SQL, cnn);
            SqlDataReader rdr = cmd.ExecuteReader();
            try {
                if (rdr.HasRows) {
                    WS ws = new WS();
                    while (rdr.Read()) {
                        // Although the message won't actually have been sent yet, we assume that it will be for the time being
                        MoveMessageToFolder(rdr.GetInt32(0), enumMessageFolder.SentItems);
                        ws.SendSMS2(RegoCode, rdr["To"].ToString(), rdr["Body"].ToString(), rdr["From"].ToString());
                    }
                    ws.Dispose();
                }
            } finally {
                rdr.Close();
                cnn.Close();
            }

        }


        public static void MoveMessageToFolder(int MessageID, enumMessageFolder Folder) {
            MoveMessageToFolder(MessageID, (int)Folder);
        }

        /// <summary>
        /// Opens and closes a new connection on every call, through GTData.ExecuteSQL.
        /// </summary>
        public static void MoveMessageToFolder(int MessageID, int FolderID) {
            string SQL = "UPDATE tblMessage SET MessageFolderID = " + FolderID.ToString();
            SQL = SQL + " WHERE [ID] = " + MessageID.ToString();
            GTData.ExecuteSQL(SQL);
        }

    }
}
