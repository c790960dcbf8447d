/*
 * Sends email over SMTP and reports each outcome as notifications on a user session. Connection
 * settings come from the "SMTP" configuration section when it has a Server value, and otherwise
 * from the current solution's configuration, read again on every send. SendMail starts a send and
 * returns at once, with the result handled by a completion event. SendMailAsync waits for
 * delivery, can add attachments, and passes any failure on to the caller. Both paths take an
 * EmailSentResult that holds the target session, the success and failure texts, and whether
 * exception details are shown.
 */
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using System;
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using Silver.Models;
using System.IO;
using System.Threading.Tasks;

namespace Silver.Services
{
    public class EmailService:IEmailService
    {
        private IUserService userService;
        /// <summary>
        /// Set only in the constructor when the SMTP section names a Server, and it then fixes
        /// which branch GetClient takes for the life of this instance.
        /// </summary>
        private bool isFromAppsettings;
        private string server;
        private int port;
        private string Username;
        private string Password;
        private bool enableSsl;
        private IConfigurationSection smtpSection;

        public Errors Errors { get; internal set; } = new Silver.Core.Errors();
        public EmailService(ISolutionService solutionService, IUserService userService, IConfiguration config)
        {
            this.SolutionService = solutionService;
            this.userService = userService;
            smtpSection = config.GetSection("SMTP");
            var solution = SolutionService.GetCurrentSolution();
            // When Server is absent, none of these fields are read from configuration. A missing
            // Port or EnableSsl under a present Server reads as 0 or false.
            if (smtpSection!=null && smtpSection.GetValue<string>("Server") != null)
            {
                server = smtpSection.GetValue<string>("Server");
                port = smtpSection.GetValue<int>("Port");
                Username = smtpSection.GetValue<string>("UserName");
                Password = smtpSection.GetValue<string>("Password");
                enableSsl = smtpSection.GetValue<bool>("EnableSsl");
                isFromAppsettings = true;
            }
        }
        public ISolutionService SolutionService
        {
            get;
        }

        /// <summary>
        /// Returns before the send finishes. The message and a new client are then owned by the
        /// event handlers, so callers must not reuse or dispose mailMessage. sentResult travels as
        /// the async user state and comes back as e.UserState in the callback.
        /// </summary>
        public void SendMail(MailMessage mailMessage, EmailSentResult sentResult)
        {
            var client = GetClient();
            client.SendCompleted += SendCompletedCallback;
            // Handlers run in the order they were added, so the notification is raised before
            // disposal. Disposing right after SendAsync would release the client and message while
            // the send is still running.
            client.SendCompleted += (sender, e) =>
            {
                mailMessage.Dispose();
                client.Dispose();
            };
            client.SendAsync(mailMessage, sentResult);
        }

        public string GetDefaultSenderEmail()
        {
            var solution = SolutionService.GetCurrentSolution();
            return solution.Configuration.MailFromAddress;
        }

        /// <summary>
        /// Builds a new client on each call, and the caller owns and disposes it. In the solution
        /// branch, changes to the solution's SMTP settings take effect on the next send.
        /// </summary>
        private SmtpClient GetClient()
        {
            //Get an smtp client
            var solution = SolutionService.GetCurrentSolution();
            SmtpClient client = null;
            if (this.isFromAppsettings)
            {
                client = new SmtpClient(server)
                {   Port = port,
                    Credentials = new NetworkCredential(Username, Password),
                    EnableSsl = enableSsl
                };
            }
            else {
                client = new SmtpClient(solution.Configuration.SmtpServerAddress)
                {
                    Port = solution.Configuration.SmtpServerPort,
                    Credentials = new NetworkCredential(solution.Configuration.SmtpServerUsername, solution.Configuration.SmtpServerPassword),
                    EnableSsl = solution.Configuration.EnableSSL
                };

            }
            return client;
        }

        /// <summary>
        /// Address parsing happens here, so a malformed sender or recipient throws at once instead
        /// of reaching the completion callback.
        /// </summary>
        public void SendMail(string recipient, string subject, string body, EmailSentResult sentResult, bool isBodyHtml = false, string[] bcc = null, string[] cc = null)
        {
            var solution = SolutionService.GetCurrentSolution();
            MailMessage newMail = new MailMessage();
            newMail.From = new MailAddress(GetDefaultSenderEmail());
            newMail.Subject = subject;
            newMail.Body = body;
            newMail.IsBodyHtml = isBodyHtml;
            // MailAddressCollection.Add parses a comma-separated list, so ["a@x", "b@y"] becomes
            // "a@x,b@y" and then two Bcc entries. Empty arrays are skipped because Add rejects an
            // empty string.
            if (bcc != null && bcc.Length > 0) newMail.Bcc.Add(string.Join(',', bcc));
            if (cc != null && cc.Length > 0) newMail.CC.Add(string.Join(',', cc));
            newMail.To.Add(recipient);

            SendMail(newMail, sentResult);
        }

        /// <summary>
        /// Raises notifications only when the session is set. A cancelled send gives an information
        /// notice. An error gives, when ShowException is set, the error text and any inner error
        /// text, followed by failMessage, which is up to three notices. A success gives
        /// successMessage.
        /// </summary>
        private static void SendCompletedCallback(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            EmailSentResult sentResult = (EmailSentResult)e.UserState;
            if (sentResult.userSession != null)
            {
                if (e.Cancelled)
                {
                    sentResult.userSession.SetNotification(new Notification { Message = "Email send canceled", TypeOfNotification = INotification.NotificationType.Information });
                }
                else if (e.Error != null)
                {
                    if (sentResult.ShowException)
                    {
                        sentResult.userSession.SetNotification(new Notification { Message = e.Error.Message, TypeOfNotification = INotification.NotificationType.Error });
                        if (e.Error.InnerException != null)
                            sentResult.userSession.SetNotification(new Notification { Message = e.Error.InnerException.Message, TypeOfNotification = INotification.NotificationType.Error });
                    }
                    sentResult.userSession.SetNotification(new Notification { Message = sentResult.failMessage, TypeOfNotification = INotification.NotificationType.Error });
                }
                else
                {
                    sentResult.userSession.SetNotification(new Notification { Message = sentResult.successMessage, TypeOfNotification = INotification.NotificationType.Success });

                }
            }
        }

        /// <summary>
        /// Uses the solution's MailFromAddress as the sender.
        /// </summary>
        public async Task SendMailAsync(string recipient, string? subject, string? body, EmailSentResult sentResult,
            bool isBodyHtml = false, string[] bcc = null, string[] cc = null, List<SilverFile>? attachments = null)
        {
            await SendMailAsync(GetDefaultSenderEmail(), recipient, subject, body, sentResult, isBodyHtml, bcc, cc, attachments);
        }

        public async Task SendMailAsync(string senderEmail, string recipient, string? subject, string? body, EmailSentResult sentResult,
            bool isBodyHtml = false, string[]? bcc = null, string[]? cc = null, List<SilverFile>? attachments = null)
        {
            // A null, empty or whitespace sender falls back to the solution default, so callers
            // may pass "" to mean the default.
            if (string.IsNullOrWhiteSpace(senderEmail))
            {
                senderEmail = GetDefaultSenderEmail();
            }
            var newMail = new MailMessage
            {
                From = new MailAddress(senderEmail),
                Subject = subject ?? string.Empty,
                Body = body ?? string.Empty,
                IsBodyHtml = isBodyHtml
            };

            // The finally disposes the message even when attachment setup or address parsing
            // throws. That disposal also releases the attachments and their streams.
            try
            {
                if (attachments != null)
                {
                    foreach (var attachment in attachments)
                    {
                        // A null attachment or null content stops the whole send before any client
                        // is made, so no partial mail goes out.
                        if (attachment?.Content == null)
                            throw new InvalidOperationException("An email attachment has no data.");
                        // Read-only stream over the attachment's existing byte array.
                        var contentStream = new MemoryStream(attachment.Content, writable: false);
                        newMail.Attachments.Add(new Attachment(contentStream, attachment.FileName,
                            string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType));
                    }
                }

                if (bcc != null && bcc.Length > 0) newMail.Bcc.Add(string.Join(',', bcc));
                if (cc != null && cc.Length > 0) newMail.CC.Add(string.Join(',', cc));
                newMail.To.Add(recipient);

                // The client is disposed when this try block ends, which happens before the
                // finally disposes the message.
                using var client = GetClient();
                try
                {
                    await client.SendMailAsync(newMail);
                    NotifySendResult(sentResult, null);
                }
                catch (Exception e)
                {
                    // Notifies first and then rethrows, so both the session and the awaiting
                    // caller learn of the failure. Unlike the event path, inner exception text is
                    // not reported here.
                    NotifySendResult(sentResult, e);
                    throw;
                }
            }
            finally
            {
                newMail.Dispose();
            }
        }

        /// <summary>
        /// Returns without notifying when sentResult or its session is null. A failure with
        /// ShowException set yields two notices: the exception message, then failMessage.
        /// </summary>
        private static void NotifySendResult(EmailSentResult sentResult, Exception? exception)
        {
            if (sentResult?.userSession == null) return;

            if (exception != null && sentResult.ShowException)
            {
                sentResult.userSession.SetNotification(new Notification
                {
                    Message = exception.Message,
                    TypeOfNotification = INotification.NotificationType.Error
                });
            }

            sentResult.userSession.SetNotification(new Notification
            {
                Message = exception == null ? sentResult.successMessage : sentResult.failMessage,
                TypeOfNotification = exception == null ? INotification.NotificationType.Success : INotification.NotificationType.Error
            });
        }
    }
    /// <summary>
    /// Immutable bundle that is set once by its constructor. It is carried to the notification code
    /// either as async user state or as a direct argument.
    /// </summary>
    public class EmailSentResult
    {
        public SilverUserSession userSession { get;  }
        public string successMessage { get; }
        public string failMessage { get; }
        public bool ShowException { get; }
        public EmailSentResult(SilverUserSession userSession, string successMessage, string failMessage,bool showException)
        {
            this.userSession = userSession;
            this.successMessage = successMessage;
            this.failMessage = failMessage;
            this.ShowException = showException;
        }
    }
}
