using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;

namespace Lanlara.Utils
{
  /// <summary>
  /// Отправка почты.
  /// </summary>
  public class EMailSender
  {
    /// <summary>
    /// Почтовый адрес получателя.
    /// </summary>
    List<MailAddress> toEmails;
    /// <summary>
    /// Почтовый адрес отправителя.
    /// </summary>
    MailAddress fromEmail;
    /// <summary>
    /// Пароль отправителя на SMTP-сервере, в открытом виде.
    /// </summary>
    string fromPassword;
    /// <summary>
    /// DNS или IP-адрес спользуемого SMTP-сервера.
    /// </summary>
    string smtpHost;
    /// <summary>
    /// IP-порт SMTP-сервера.
    /// </summary>
    int smtpPort;
    /// <summary>
    /// Тип соединения с SMTP-сервером: если true - SSL.
    /// </summary>
    bool smtpSSL;
    /// <summary>
    /// SMTP-клиент для отправки писем.
    /// </summary>
    private SmtpClient client = new SmtpClient();

    /// <summary>
    /// Механизм для записи событий в журнал.
    /// </summary>
    private Action<Exception> logWrite;

    /// <summary>
    /// Конструктор.
    /// </summary>
    public EMailSender()
    {
      // The handler is attached here, and to each client that takes over after an asynchronous
      // send; it only runs for SendAsync.
      client.SendCompleted += client_SendCompleted;
    }

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="from_email">Почтовый адрес отправителя.</param>
    /// <param name="from_password">Пароль отправителя на SMTP-сервере, в открытом виде.</param>
    /// <param name="to_emails">Почтовый адрес получателя.</param>
    /// <param name="smtp_host">DNS или IP-адрес спользуемого SMTP-сервера.</param>
    /// <param name="smtp_port">IP-порт SMTP-сервера.</param>
    /// <param name="smtp_ssl">Тип соединения с SMTP-сервером: если true - SSL.</param>
    /// <param name="asyncSend">Если истина, то отправка происходит в режиме асинхронной рассылки.</param>
    /// <param name="logWriteFunc">Делегат для записи лога.</param>
    public EMailSender(MailAddress from_email,
                       string from_password,
                       IList<MailAddress> to_emails,
                       string smtp_host,
                       int smtp_port,
                       bool smtp_ssl,
                       bool asyncSend,
                       Action<Exception> logWriteFunc)
      : this()
    {
      fromEmail = from_email;
      fromPassword = from_password;

      // The recipient list is copied, so later changes to the caller's list do not affect sending.
      // A null to_emails throws.
      toEmails = new List<MailAddress>();
      foreach (var email in to_emails)
        toEmails.Add(email);

      smtpHost = smtp_host;
      smtpPort = smtp_port;
      smtpSSL = smtp_ssl;

      logWrite = logWriteFunc;
      AsyncSend = asyncSend;
    }

    /// <summary>
    /// Отправка сообщения.
    /// </summary>
    /// <param name="title">Тема письма.</param>
    /// <param name="sendingData">Тело письма.</param>
    /// <returns>Истина, если сообщение успешно отправлено.</returns>
    public bool Send(string title, List<string> sendingData)
    {
      bool res = false;
      try
      {
        // SendHelper catches its own exceptions, so this catch only receives what escapes it, for
        // example from the logger itself.
        res = SendHelper(title, sendingData, null);
      }
      catch (Exception ex)
      {
        if (logWrite != null)
          logWrite(ex);
      }
      return res;
    }

    /// <summary>
    /// Отправка сообщения
    /// </summary>
    /// <param name="title">Тема письма</param>
    /// <param name="sendingData">Тело письма</param>
    /// <param name="attachments">Вложения</param>
    /// <returns>Истина, если сообщение успешно отправлено</returns>
    public bool Send(string title, List<string> sendingData, List<string> attachments)
    {
      bool res = false;
      try
      {
        res = SendHelper(title, sendingData, attachments);
      }
      catch (Exception ex)
      {
        if (logWrite != null)
          logWrite(ex);
      }
      return res;

    }

    /// <summary>
    /// Отправка сообщения.
    /// </summary>
    /// <param name="subject">Тема письма.</param>
    /// <param name="sendingText">Тело письма.</param>
    /// <param name="attachments">Вложения.</param>
    /// <returns>Истина, если сообщение успешно отправлено.</returns>
    private bool SendHelper(string subject, IList<string> sendingText, List<string> attachments)
    {
      MailMessage message = null;
      try
      {
        message = new MailMessage()
        {
          From = fromEmail,
          Subject = subject
        };

        foreach (var email in toEmails)
          message.To.Add(email);
        // The body is built line by line, with "\n" after each entry, including the last; a null
        // list throws and ends with false.
        foreach (string str in sendingText)
          message.Body += (str + "\n");

        if (attachments != null && attachments.Count > 0)
        {
          foreach (var attachment in attachments)
          {
            // Attachment paths that do not exist are silently skipped.
            if (File.Exists(attachment))
            {
              bool isZip = (Path.GetExtension(attachment).Equals(".zip", StringComparison.OrdinalIgnoreCase));
              var data = new Attachment(attachment, (isZip ? "application/zip" : "application/octet-stream"));

              ContentDisposition disposition = data.ContentDisposition;
              disposition.CreationDate = File.GetCreationTime(attachment);
              disposition.ModificationDate = File.GetLastWriteTime(attachment);
              disposition.ReadDate = File.GetLastAccessTime(attachment);
              message.Attachments.Add(data);
            }
          }
        }

        // Connection settings are reapplied on every send, so changes to the properties take
        // effect on the next call.
        client.DeliveryMethod = SmtpDeliveryMethod.Network;
        client.UseDefaultCredentials = false;
        // The login name is the sender's address, so From must be set before sending.
        client.Credentials = new NetworkCredential(fromEmail.Address, fromPassword);
        client.Host = smtpHost;
        client.Port = smtpPort;
        client.EnableSsl = smtpSSL;

        // In asynchronous mode, true only means the send was started. Its result is reported
        // through client_SendCompleted, and the message is passed as the user state so the handler
        // can log it.
        if (AsyncSend)
        {
          client.SendAsync(message, message);
          // A client takes one send at a time, so the next send goes through a new one.
          client = new SmtpClient();
          client.SendCompleted += client_SendCompleted;
        }
        else
        {
          client.Send(message);
          message.Dispose();
        }
      }
      catch (Exception ex)
      {
        if (message != null)
          message.Dispose();
        if (logWrite != null)
          logWrite(ex);
        // Error keeps the last failure, with the inner message appended after ". ". It is not
        // cleared after a successful send.
        Error = ex.Message;
        if (ex.InnerException != null)
          Error += ". " + ex.InnerException.Message;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Событие завершения отправки: для вывода в журнал / обработки ошибок.
    /// </summary>
    /// <param name="sender">Источник события.</param>
    /// <param name="e">Результат асинхронной отправки.</param>
    private void client_SendCompleted(object sender, AsyncCompletedEventArgs e)
    {
      try
      {
        var message = e.UserState as MailMessage;
        if (e.Error != null)
        {
          if (logWrite != null)
            logWrite(e.Error);
        }
        else
        {
          if (message != null)
          {
            // A successful send is also reported through logWrite, wrapped in an Exception,
            // because the log delegate only accepts exceptions.
            var logMes = string.Format("EMail sent: To: {0}, Subj: {1}", message.To, message.Subject);
            if (logWrite != null)
              logWrite(new Exception(logMes));
          }
        }
      }
      catch (Exception ex)
      {
        if (logWrite != null)
          logWrite(ex);
      }
      finally
      {
        var sent = e.UserState as MailMessage;
        if (sent != null)
          sent.Dispose();
      }
    }

    /// <summary>
    /// Адреса получателей письма для отправки.
    /// </summary>
    public List<MailAddress> ToAddresses
    {
      get { return toEmails; }
      // The setter copies the given list; the getter returns the live list, so callers can change
      // it directly.
      set { toEmails = new List<MailAddress>(value); }
    }
    /// <summary>
    /// Адрес отправителя письма
    /// </summary>
    public MailAddress From
    {
      get { return fromEmail; }
      set { fromEmail = value; }
    }
    /// <summary>
    /// Пароль отправителя в SMTP-сервере.
    /// </summary>
    public string FromPassword
    {
      get { return fromPassword; }
      set { fromPassword = value; }
    }
    /// <summary>
    /// Адрес SMTP-сервера (номер порта ставится в отдельном свойстве).
    /// </summary>
    public string SMTPHost
    {
      get { return smtpHost; }
      set { smtpHost = value; }
    }
    /// <summary>
    /// Используемый SMTP-порт SMTP-сервера.
    /// </summary>
    public int SMTPPort
    {
      get { return smtpPort; }
      set { smtpPort = value; }
    }
    /// <summary>
    /// Тип соединения с SMTP-сервером: если true - SSL.
    /// </summary>
    public bool SMTPSSL
    {
      get { return smtpSSL; }
      set { smtpSSL = value; }
    }


    /// <summary>
    /// Последняя ошибка отправки.
    /// </summary>
    public String Error
    {
      get;
      private set;
    }

    /// <summary>
    /// Функция журнала.
    /// </summary>
    public Action<Exception> LogWrite
    {
      get { return logWrite; }
      set { logWrite = value; }
    }
    /// <summary>
    /// Рассылка почты производится в режиме асинхронной рассылки.
    /// </summary>
    public bool AsyncSend
    {
      get; set;
    }
  }
}
