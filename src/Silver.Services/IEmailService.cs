/*
 * Declares mail sending, either from a prepared MailMessage or from plain recipient, subject and
 * body values. Outcomes are reported through a caller-supplied EmailSentResult.
 */
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;
using Silver.Core;
using Silver.Models;

namespace Silver.Services;

public interface IEmailService
{
    Errors Errors { get; }
    ISolutionService SolutionService { get; }
    string GetDefaultSenderEmail();
    void SendMail(MailMessage mailMessage, EmailSentResult sentResult);

    void SendMail(string recipient, string subject, string body, EmailSentResult sentResult, bool isBodyHtml = false, string[] bccList = null, string[] ccList = null);

    Task SendMailAsync(string recipient, string subject, string body, EmailSentResult sentResult, bool isBodyHtml = false,
        string[] bccList = null, string[] ccList = null, List<SilverFile> attachments = null);

    /// <summary>
    /// Same as the overload above, but with an explicit sender address, which the other string
    /// overloads do not take.
    /// </summary>
    Task SendMailAsync(string senderEmail,string recipient, string subject, string body, EmailSentResult sentResult,
        bool isBodyHtml = false, string[] bccList = null, string[] ccList = null, List<SilverFile> attachments = null);
}
