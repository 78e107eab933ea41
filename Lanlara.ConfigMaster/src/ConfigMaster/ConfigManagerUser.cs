/*
 * Represents one configuration user stored as an XML record, with login, salted password hash,
 * expiry and last-login times, password policy settings, a history of recent password hashes, a
 * blocked flag and a list of approving users. When the document does not expand anchors, the
 * constructor first resolves an anchor reference to its dictionary record. It then parses the
 * record's child elements into fields. After that, each setter updates its field and writes the
 * new text into the matching child element through the document, so the XML stays the stored form.
 * Password changes go through the Password setter, which applies the policy, records the outgoing
 * hash in the history and logs through the security object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using Lanlara.Xml;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Конфигурационный пользователь
    /// </summary>
    public class ConfigManagerUser
    {
        [TypeConverter(typeof (EnumTypeConverter))]
        public enum PasswordStrengthType
        {
            [DescriptionAttributeLocalized("WeakPasswordStrength")]
            Weak,
            [DescriptionAttributeLocalized("MediumPasswordStrength")]
            Medium,
            [DescriptionAttributeLocalized("StrongPasswordStrength")]
            Strong
        }
        public const string ROOT_NODE = "ConfigManagerUser";
        public const string LOGIN_NODE = "Login";
        private const string PASSWORD_HASH_NODE = "PasswordHash";
        private const string PASSWORD_EXPIRES_NODE = "PasswordExpires";
        private const string LAST_LOGIN_NODE = "LastLogin";
        public const string HIDDEN_LOGIN_NODE = "HiddenLogin";
        private const string ALLOW_EMPTY_PASSWORD_NODE = "AllowEmptyPassword";
        private const string ALLOW_CHANGE_PASSWORD_NODE = "AllowChangePassword";
        private const string PASSWORD_MIN_LENGTH_NODE = "PasswordMinLength";
        private const string PASSWORD_STRENGTH_NODE = "PasswordStrength";
        private const string PASSWORD_MAX_RETRY_COUNT_NODE = "PasswordMaxRetryCount";
        private const string LAST_PASSWORDS_NODE = "LastPasswords";
        private const string LAST_PASSWORDS_COUNT_NODE = "LastPasswordsCount";
        private const string BLOCKED_NODE = "Blocked";
        private const string APPROVED_BY_NODE = "ApprovedBy";

        /// <summary>
        /// Used only by the Password setter, to write a log entry.
        /// </summary>
        private readonly ConfigManagerSecurity configManagerSecurityInstance;
        private readonly XmlWithSchemaDocument doc;
        private string login;
        /// <summary>
        /// An empty string means no password is set; VerifyPassword then accepts an empty input.
        /// </summary>
        private string passwordHash = "";
        /// <summary>
        /// Prefix mixed into the password hash before the password itself.
        /// </summary>
        private string hiddenLogin;
        private DateTime passwordExpires;
        private DateTime lastLogin;
        private bool allowEmptyPassword;
        /// <summary>
        /// Starts as true, so a record whose AllowChangePassword element is missing or empty still
        /// permits password changes.
        /// </summary>
        private bool allowChangePassword = true;
        private int passwordMinLength;
        private PasswordStrengthType passwordStrength;
        private int passwordMaxRetryCount;
        /// <summary>
        /// Recent hashes, oldest first, with "*" standing for an empty password; AddToLastPasswords
        /// trims the list to at most lastPasswordsCount entries.
        /// </summary>
        private readonly List<string> lastPasswords = new List<string>();
        private int lastPasswordsCount;
        private bool blocked;
        private readonly List<string> approvedBy = new List<string>();

        public ConfigManagerUser(XmlNodeCM xml, XmlWithSchemaDocument doc, ConfigManagerSecurity security)
        {
            configManagerSecurityInstance = security;
            // When anchors are not expanded, the node may only reference a dictionary record. The
            // record then becomes Node, so later reads and writes target it rather than the
            // referencing node.
            if (!doc.ExpandAnchorRefs)
            {
                CAnchor anchor =
                    XmlWithSchemaDocument.GetRecordAnchorRef(xml, true);
                if (!anchor.IsEmpty())
                {
                    xml = doc.GetDictionaryRecord(anchor);
                }
            }

            // Node and doc must be set before ParseXml, because parsing calls the
            // AllowEmptyPassword and AllowChangePassword setters, which write back through them,
            // and reads PasswordStrength through the document's schema.
            Node = xml;
            this.doc = doc;
            ParseXml(xml);
        }

        private void ParseXml(XmlNodeCM xml)
        {
            if (xml.HasChildNodes)
            {
                XmlNodeCM childNode;
                foreach (XmlNodeCM item in xml.ChildNodes)
                {
                    childNode = item;
                    // Children with empty text are skipped, so the matching fields keep their
                    // initial values: for example, passwordHash stays "" and allowChangePassword
                    // stays true.
                    if (!string.IsNullOrEmpty(childNode.InnerText))
                    {
                        switch (childNode.Name)
                        {
                            case LOGIN_NODE:
                                login = childNode.InnerText;
                                break;
                            case PASSWORD_HASH_NODE:
                                passwordHash = childNode.InnerText;
                                break;
                            case PASSWORD_EXPIRES_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                // A null provider means the current culture, and text that does
                                // not match this pattern throws FormatException. The setters write
                                // the same pattern.
                                passwordExpires = DateTime.ParseExact(childNode.InnerText, "MM.dd.yyyy HH:mm:ss", null);
                                break;
                            case LAST_LOGIN_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                lastLogin = DateTime.ParseExact(childNode.InnerText, "MM.dd.yyyy HH:mm:ss", null);
                                break;
                            case HIDDEN_LOGIN_NODE:
                                hiddenLogin = childNode.InnerText;
                                break;
                            case ALLOW_EMPTY_PASSWORD_NODE:
                                // This uses the setter rather than the field, so the value is also
                                // written back. Comparing in lower case accepts the "True"/"False"
                                // text that bool.ToString writes.
                                AllowEmptyPassword = childNode.InnerText.ToLower() == "true";
                                break;
                            case ALLOW_CHANGE_PASSWORD_NODE:
                                AllowChangePassword = childNode.InnerText.ToLower() == "true";
                                break;
                            case PASSWORD_MIN_LENGTH_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                passwordMinLength = Convert.ToInt32(childNode.InnerText);
                                break;
                            case PASSWORD_STRENGTH_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                // The element holds a schema enumeration name, mapped back to its
                                // numeric string before the cast; Weak, Medium and Strong are 0, 1
                                // and 2.
                                passwordStrength =
                                    (PasswordStrengthType)
                                    Convert.ToInt32(XmlWithSchemaDocument.GetEnumerationValue(childNode.InnerText,
                                                                                              doc.GetSchemaElement(
                                                                                                  childNode)));
                                break;
                            case PASSWORD_MAX_RETRY_COUNT_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                passwordMaxRetryCount = Convert.ToInt32(childNode.InnerText);
                                break;
                            case LAST_PASSWORDS_NODE:
                                // Clearing first means a later LastPasswords element replaces the
                                // history rather than extending it.
                                lastPasswords.Clear();
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                {
                                    string[] passwords;
                                    // Stored as hashes joined by '|', so "h1|h2" becomes [h1, h2].
                                    passwords = childNode.InnerText.Split('|');
                                    for (int p = 0; p < passwords.Length; p++)
                                        lastPasswords.Add(passwords[p]);
                                }
                                break;
                            case LAST_PASSWORDS_COUNT_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                lastPasswordsCount = Convert.ToInt32(childNode.InnerText);
                                break;
                            case BLOCKED_NODE:
                                if (string.IsNullOrEmpty(childNode.InnerText))
                                    break;
                                blocked = childNode.InnerText.ToLower() == "true";
                                break;
                            case APPROVED_BY_NODE:
                                // Unlike LastPasswords, each ApprovedBy element appends to the
                                // list.
                                approvedBy.AddRange(childNode.InnerText.Split('|'));
                                break;
                        }
                    }
                }
                // A record without HiddenLogin takes the login as the hash prefix.
                if (string.IsNullOrEmpty(hiddenLogin))
                {
                    hiddenLogin = login;
                }
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true when both the input and the
        /// stored hash are empty, or when the hash of hiddenLogin plus the input equals the stored
        /// hash.
        /// </summary>
        public bool VerifyPassword(string password)
        {
            return (string.IsNullOrEmpty(password)) && string.IsNullOrEmpty(passwordHash) ||
                   GetHashForPassword(password) == passwordHash;
        }

        /// <summary>
        /// Computes MD5 over the ASCII bytes of hiddenLogin followed by the password and renders
        /// the bytes through HexCoder. Characters outside ASCII are encoded as '?' before hashing.
        /// </summary>
        private string GetHashForPassword(string password)
        {
            MD5 md5Hash = MD5.Create();
            return HexCoder.FromByteToHex(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(hiddenLogin + password)));
        }

        /// <summary>
        /// An empty or null password passes only the Weak level. Otherwise Weak always passes,
        /// Medium needs at least two character classes and Strong at least three, as counted by
        /// CheckPasswordStrengthHelper. For example, "abc123" has lower case and digits, so it
        /// passes Medium but not Strong.
        /// </summary>
        public static bool CheckPasswordStrength(string psw, PasswordStrengthType strength)
        {
            bool res = false;
            if (!string.IsNullOrEmpty(psw))
            {
                switch (strength)
                {
                    case PasswordStrengthType.Weak:
                        res = true;
                        break;
                    case PasswordStrengthType.Medium:
                        res = (CheckPasswordStrengthHelper(psw) >= 2);
                        break;
                    case PasswordStrengthType.Strong:
                        res = (CheckPasswordStrengthHelper(psw) >= 3);
                        break;
                }
            }
            else
            {
                if (strength == PasswordStrengthType.Weak)
                {
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Counts how many of four classes occur at least once, giving 0 to 4. char.IsSymbol covers
        /// math, currency and modifier symbols such as '+' or '$' but not punctuation, so "Abc!"
        /// scores 2.
        /// </summary>
        private static int CheckPasswordStrengthHelper(string psw)
        {
            int hasUpper = 0;
            int hasLower = 0;
            int hasDigit = 0;
            int hasSymbol = 0;
            for (int i = 0; i < psw.Length; ++i)
            {
                if (char.IsUpper(psw[i]) && (hasUpper == 0))
                {
                    hasUpper = 1;
                }
                if (char.IsLower(psw[i]) && (hasLower == 0))
                {
                    hasLower = 1;
                }
                if (char.IsDigit(psw[i]) && (hasDigit == 0))
                {
                    hasDigit = 1;
                }
                if (char.IsSymbol(psw[i]) && (hasSymbol == 0))
                {
                    hasSymbol = 1;
                }
            }
            return (hasUpper + hasLower + hasDigit + hasSymbol);
        }

        /// <summary>
        /// Must run before passwordHash is replaced, since it stores the current, outgoing hash.
        /// With lastPasswordsCount at 0 or below, nothing is kept or written.
        /// </summary>
        private void AddToLastPasswords()
        {
            if (lastPasswordsCount > 0)
            {
                if (string.IsNullOrEmpty(passwordHash))
                {
                    if (!lastPasswords.Contains("*"))
                        lastPasswords.Add("*");
                }
                else
                {
                    if (!lastPasswords.Contains(passwordHash))
                        lastPasswords.Add(passwordHash);
                }
                // Drops the oldest entries from the front: with a limit of 2 and the list [h1, h2,
                // h3], one entry is removed, leaving [h2, h3].
                int count = (lastPasswords.Count > lastPasswordsCount) ? (lastPasswords.Count - lastPasswordsCount) : 0;
                for (int i = 0; i < count; ++ i)
                {
                    lastPasswords.RemoveAt(0);
                }
                string passwords = "";
                foreach (string item in lastPasswords)
                {
                    passwords += item + "|";
                }
                passwords = passwords.TrimEnd('|');
                // The whole history is rewritten as one '|'-joined string, the same form ParseXml
                // splits.
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LAST_PASSWORDS_NODE), passwords, true, true);
            }
        }

        /// <summary>
        /// Returns false whenever the history is disabled, even for the current password. Otherwise
        /// the current password counts as used, as does any stored hash, and an empty input matches
        /// the "*" marker.
        /// </summary>
        public bool IsExistInLastPasswords(string psw)
        {
            bool res = false;
            if (lastPasswordsCount > 0)
            {
                res = VerifyPassword(psw);
                string passwordHash = GetHashForPassword(psw);
                foreach (string item in lastPasswords)
                {
                    if (passwordHash == item || (string.IsNullOrEmpty(psw) && item == "*"))
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Adds a user only when it is absent and approved is true, and removes one only when it is
        /// present and approved is false. Any other combination leaves both the list and the XML
        /// untouched.
        /// </summary>
        public void ApproveBy(string approvingUser, bool approved)
        {
            bool approvedByExists = false;
            for (int i = 0; i < approvedBy.Count; ++ i)
            {
                if (approvedBy[i] == approvingUser)
                {
                    approvedByExists = true;
                    break;
                }
            }
            if (!approvedByExists && approved)
            {
                approvedBy.Add(approvingUser);
                ApproveByHelper();
            }
            else if (approvedByExists && !approved)
            {
                approvedBy.Remove(approvingUser);
                ApproveByHelper();
            }
        }

        /// <summary>
        /// Rewrites the ApprovedBy element as the list joined by '|'.
        /// </summary>
        private void ApproveByHelper()
        {
            string approvedByText = "";
            foreach (string item in approvedBy)
            {
                approvedByText += item + "|";
            }
            approvedByText = approvedByText.TrimEnd('|');
            doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, APPROVED_BY_NODE), approvedByText, true, true);
        }

        /// <summary>
        /// Besides emptying the approvals, this blocks the user and writes both changes.
        /// </summary>
        public void ClearApproveBy()
        {
            approvedBy.Clear();
            doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, APPROVED_BY_NODE), "", true, true);
            Blocked = true;
        }

        /// <summary>
        /// Идентификатоор пользователя
        /// </summary>
        public string Login
        {
            get { return login; }
            set
            {
                login = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LOGIN_NODE), value, true, true);
                // hiddenLogin is filled only while it is empty, so renaming a user keeps the
                // earlier prefix and the stored hash still verifies. The HiddenLogin element is
                // rewritten on every call.
                if (string.IsNullOrEmpty(hiddenLogin))
                {
                    hiddenLogin = login;
                }
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, HIDDEN_LOGIN_NODE), hiddenLogin, true, true);
            }
        }

        /// <summary>
        /// Пароль только для записи
        /// </summary>
        public string Password
        {
            set
            {
                // When changes are disallowed, the setter does nothing at all, including writing
                // no log entry.
                if (AllowChangePassword)
                {
                    // Checked before AddToLastPasswords runs, so the current password is treated
                    // as already used when the history is enabled.
                    bool passwordAlreadyExists = IsExistInLastPasswords(value);
                    // An empty value is accepted only if AllowEmptyPassword is set; a non-empty
                    // one must meet the minimum length and the strength level. A rejected value
                    // leaves passwordHash unchanged, and the setter gives no sign of it.
                    if (string.IsNullOrEmpty(value) && AllowEmptyPassword && !passwordAlreadyExists)
                    {
                        AddToLastPasswords();
                        passwordHash = "";
                    }
                    else if (!string.IsNullOrEmpty(value) && value.Length >= passwordMinLength
                             && CheckPasswordStrength(value, passwordStrength) && !passwordAlreadyExists)
                    {
                        AddToLastPasswords();
                        passwordHash = GetHashForPassword(value);
                    }
                    // Runs for accepted and rejected values alike, so the element is rewritten and
                    // a change entry is logged either way.
                    doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, PASSWORD_HASH_NODE), passwordHash, true,
                                     true);
                    configManagerSecurityInstance.AddToLog(
                        string.Format(Messages.Get("LoggingUserChangePassword"), login), Messages.Get("Changed"), false);
                }
            }
        }

        /// <summary>
        /// Хэш пароля
        /// </summary>
        public string PasswordHash
        {
            get { return passwordHash; }
        }

        /// <summary>
        /// Дата и время, после которых пароль просрочен
        /// </summary>
        public DateTime PasswordExpires
        {
            get { return passwordExpires; }
            set
            {
                passwordExpires = value;
                // Written in the same MM.dd.yyyy HH:mm:ss pattern that ParseXml expects.
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, PASSWORD_EXPIRES_NODE),
                                 passwordExpires.ToString("MM.dd.yyyy HH:mm:ss"), true, true);
            }
        }

        /// <summary>
        /// Время последнего входа
        /// </summary>
        public DateTime LastLogin
        {
            get { return lastLogin; }
            set
            {
                lastLogin = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LAST_LOGIN_NODE),
                                 lastLogin.ToString("MM.dd.yyyy HH:mm:ss"), true, true);
            }
        }

        public bool AllowEmptyPassword
        {
            get { return allowEmptyPassword; }
            set
            {
                allowEmptyPassword = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, ALLOW_EMPTY_PASSWORD_NODE),
                                 value.ToString(), true, true);
            }
        }

        public bool AllowChangePassword
        {
            get { return allowChangePassword; }
            set
            {
                allowChangePassword = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, ALLOW_CHANGE_PASSWORD_NODE),
                                 value.ToString(), true, true);
            }
        }

        public bool PasswordNeverExpired
        {
            // Any expiry in year 9999 counts as never expiring, including the MaxValue minus one
            // second used by FirstLogin.
            get { return passwordExpires.Year == DateTime.MaxValue.Year; }
            set
            {
                // Setting false always moves the expiry to now plus DefaultMaxDays. Setting true
                // changes it to MaxValue only when it is not already never-expiring, so a
                // first-login marker in year 9999 is kept.
                if (value == false || PasswordNeverExpired == false)
                {
                    PasswordExpires = value ? DateTime.MaxValue : DateTime.Now.AddDays(ConfigManagerSecurity.DefaultMaxDays);
                }
            }
        }

        /// <summary>
        /// Минимальная длина пароля
        /// </summary>
        public int PasswordMinLength
        {
            get { return passwordMinLength; }
            set
            {
                passwordMinLength = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, PASSWORD_MIN_LENGTH_NODE), value.ToString(),
                                 true, true);
            }
        }

        /// <summary>
        /// Сложность пароля
        /// </summary>
        public PasswordStrengthType PasswordStrength
        {
            get { return passwordStrength; }
            set
            {
                passwordStrength = value;
                // The numeric enum value is turned into the schema's enumeration name; for
                // example, Medium becomes the name for "1".
                XmlNodeCM passwordStrengthNode = XmlWithSchemaDocument.GetChildByName(Node, PASSWORD_STRENGTH_NODE);
                doc.SetInnerText(passwordStrengthNode,
                                 XmlWithSchemaDocument.GetEnumerationName(((int) value).ToString(),
                                                                          doc.GetSchemaElement(passwordStrengthNode)),
                                 true, true);
            }
        }

        /// <summary>
        /// Число попыток ввода пароля
        /// </summary>
        public int PasswordMaxRetryCount
        {
            get { return passwordMaxRetryCount; }
            set
            {
                passwordMaxRetryCount = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, PASSWORD_MAX_RETRY_COUNT_NODE),
                                 value.ToString(), true, true);
            }
        }

        /// <summary>
        /// Количество хранимых хэшей последних паролей
        /// </summary>
        public int LastPasswordsCount
        {
            get { return lastPasswordsCount; }
            set
            {
                lastPasswordsCount = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, LAST_PASSWORDS_COUNT_NODE), value.ToString(),
                                 true, true);
            }
        }

        /// <summary>
        /// Заблокирован ли
        /// </summary>
        public bool Blocked
        {
            get { return blocked; }
            set
            {
                blocked = value;
                doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, BLOCKED_NODE), value.ToString(), true, true);
            }
        }

        public string[] ApprovedBy
        {
            // Returns a copy, so changing the array does not affect the user; ApproveBy is the way
            // to modify the list.
            get { return approvedBy.ToArray(); }
        }

        /// <summary>
        /// Флаг первого входа
        /// </summary>
        public Boolean FirstLogin
        {
            get
            {
                // First login is marked by one of two sentinel expiries, each one second from an
                // end of the DateTime range. This lets the flag coexist with the never-expires
                // setting.
                return passwordExpires == DateTime.MinValue.AddSeconds(1) ||
                       passwordExpires == DateTime.MaxValue.AddSeconds(-1);
            }
            set
            {
                if (value)
                {
                    // The sentinel is chosen to stay on the same side: year 9999 keeps
                    // PasswordNeverExpired true, while MinValue plus one second keeps it false.
                    PasswordExpires = PasswordNeverExpired
                                          ? DateTime.MaxValue.AddSeconds(-1)
                                          : DateTime.MinValue.AddSeconds(1);
                }
                else
                {
                    // Clearing the flag restores plain MaxValue for never-expiring users;
                    // otherwise PasswordExpires is left as it is.
                    if(PasswordNeverExpired)
                        PasswordExpires = DateTime.MaxValue;
                }
            }
        }

        public XmlNodeCM Node { get; private set; }
    }
}
