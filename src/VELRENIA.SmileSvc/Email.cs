/*
 * Collects sender, recipients, subject, body, priority, attachments and SMTP settings through
 * setters; Send then copies them into a System.Web.Mail message and passes it to SmtpMail.
 * JoinNameAndEmail merges a display name with its address before the entry is stored. Each
 * recipient list is turned into one semicolon-separated string only at send time. Nothing is
 * checked before sending; address checking is a separate static helper.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Web.Mail;

namespace VELRENIA.SmileSvc {
  /// <summary>
  /// Summary description for Email.
  /// </summary>
  public class Email {
    private string _From = null;
    private string _ReplyTo = null;
    private string _Subject = null;
    private string _Body = null;

    /// <summary>
    /// The lists hold address strings that are already formatted. The one-argument adders store the
    /// text exactly as given, including empty strings.
    /// </summary>
    private ArrayList _ToAddresses = new ArrayList();
    private ArrayList _CcAddresses = new ArrayList();
    private ArrayList _BccAddresses = new ArrayList();
    private ArrayList _Attachments = new ArrayList();
    private MailPriority _Priority;

    private string _SmtpServer = null;
    private string _SmtpUser = null;
    private string _SmtpPassword = null;
    /// <summary>
    /// Send adds a port field only when this value is not 25.
    /// </summary>
    private int _SmtpPort = 25;

    public Email() {
    }

    public void SetFrom(string Email) {
      _From = Email;
    }

    public void SetFrom(string Email, string Name) {
      _From = JoinNameAndEmail(Name, Email);
    }

    public void AddAttachment(string FileName) {
      _Attachments.Add(FileName);
    }

    public void AddToAddress(string Email) {
      _ToAddresses.Add(Email);
    }

    public void AddToAddress(string Email, string Name) {
      _ToAddresses.Add(JoinNameAndEmail(Name, Email));
    }

    public void AddCcAddress(string Email) {
      _CcAddresses.Add(Email);
    }

    public void AddCcAddress(string Email, string Name) {
      _CcAddresses.Add(JoinNameAndEmail(Name, Email));
    }

    public void AddBccAddress(string Email) {
      _BccAddresses.Add(Email);
    }

    public void AddBccAddress(string Email, string Name) {
      _BccAddresses.Add(JoinNameAndEmail(Name, Email));
    }

    public void SetReplyTo(string Email, string Name) {
      _ReplyTo = JoinNameAndEmail(Name, Email);      
    }

    public string Subject {
      get {
        return _Subject;
      }
      set {
        _Subject = value;
      }
    }

    public MailPriority Priority {
      get {
        return _Priority;
      }
      set {
        _Priority = value;
      }
    }

    public string Body {
      get {
        return _Body;
      }
      set {
        _Body = value;
      }
    }
    public string SmtpServer {
      get {
        return _SmtpServer;
      }
      set {
        _SmtpServer = value;
      }
    }

    public string SmtpPassword {
      get {
        return _SmtpPassword;
      }
      set {
        _SmtpPassword = value;
      }
    }

    public string SmtpUser {      
      get {
        return _SmtpUser;
      }
      set {
        _SmtpUser = value;
      }
    }

    public int SmtpPort {      
      get {
        return _SmtpPort;
      }
      set {
        _SmtpPort = value;
      }
    }

    /// <summary>
    /// Puts "; " between entries, so ["a", "b"] gives "a; b" and an empty list gives "". An empty
    /// first entry leaves no leading separator, because the separator is added only once S is
    /// non-empty.
    /// </summary>
    private string FlattenToList(ArrayList Items) {
      string S = "";

      foreach (string Item in Items) {
        if (S.Length > 0) {
          S = S + "; ";
        }
        S = S + Item;
      }
      return S;
    }

    public void Send() {
      MailMessage Mail = new MailMessage();

      Mail.Priority = _Priority;
      // Three priority headers go alongside Mail.Priority, with X-Priority 1 for high and 5 for
      // low. Normal priority adds none.
      if (_Priority == MailPriority.High) {
        Mail.Headers.Add("Priority", "High");
        Mail.Headers.Add("X-Priority", "1");
        Mail.Headers.Add("X-MSMail-Priority", "High");
      } else if (_Priority == MailPriority.Low) {
        Mail.Headers.Add("Priority", "Low");
        Mail.Headers.Add("X-Priority", "5");
        Mail.Headers.Add("X-MSMail-Priority", "Low");
      }

      Mail.From = _From;

      Mail.To = FlattenToList(_ToAddresses);
      Mail.Cc = FlattenToList(_CcAddresses);
      Mail.Bcc = FlattenToList(_BccAddresses);

      Mail.Subject = _Subject;
      Mail.Body = _Body;
      if ((_ReplyTo != null) && (_ReplyTo.Length > 0)) {
        Mail.Headers.Add("Reply-To", _ReplyTo);
      }
      // SmtpMail.SmtpServer is static and shared by the whole process, so it is set again on every
      // send.
      SmtpMail.SmtpServer = _SmtpServer;

      // A non-empty user name is the only switch for authentication, which is passed through CDO
      // configuration fields. A null password is sent as an empty one.
      if ((_SmtpUser != null) && (_SmtpUser.Length > 0)) {
        if (_SmtpPassword == null) {
          _SmtpPassword = "";
        }
        Mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1");
        Mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername", _SmtpUser);
        Mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword", _SmtpPassword);
      }

      if (_SmtpPort != 25) {
        Mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserverport", _SmtpPort.ToString());
      }
      Mail.Headers.Add("X-Mailer", "Smile Store");

      // Attachments are opened by path, so each file must still exist when Send runs.
      foreach (string fileName in _Attachments) {
        Mail.Attachments.Add(new MailAttachment(fileName));
      }

      // Any SMTP failure propagates to the caller; MessageCentre catches it to schedule a retry.
      SmtpMail.Send(Mail);
    }

    /// <summary>
    /// With a non-empty name, it removes quotes from the name and angle brackets from the address,
    /// then returns the quoted name followed by the bracketed address. For example, name A "B" with
    /// x@y gives "A B" &lt;x@y&gt;. A null or empty name returns the address unchanged.
    /// </summary>
    public static string JoinNameAndEmail(string Name, string Email) {
      if ((Name != null) && (Name.Length > 0)) {
        string newName = "\"" + Name.Replace("\"", "") + "\"";
        newName = newName + " <" + Email.Replace("<", "").Replace(">", "") + ">";
        return newName;
      }
      return Email;
    }

    /// <summary>
    /// Returns false for null. Otherwise the whole string must match: a local part starting with a
    /// letter, digit or hyphen, an @, a dotted domain, and a final label that is one of the listed
    /// lowercase endings or any two letters.
    /// </summary>
    public static bool IsValidEmailAddress(string Email) {
      if (Email == null) {
        return false;
      }

      string pattern =
        "^[-a-zA-Z0-9][-.a-zA-Z0-9]*" +
        "@" +
        "[-.a-zA-Z0-9]+(\\.[-.a-zA-Z0-9]+)*\\" +
        "." +
        "(com|edu|info|gov|int|mil|net|org|biz|name|museum|coop|aero|pro|[a-zA-Z]{2})$";

      return Regex.IsMatch(Email, pattern, RegexOptions.IgnorePatternWhitespace);
    }
  }
}
